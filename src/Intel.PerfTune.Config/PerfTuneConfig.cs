/*
 * Holds tuning settings that are loaded from and saved to XML files through XmlSerializer, plus
 * enums naming auto and manual tuning parameters and two float range structs. LoadConfiguration
 * reads a file that must already exist; SaveConfiguration creates or overwrites one.
 */
namespace Intel.PerfTune.Config {
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    [Serializable()]
    public class PerfTuneConfig {

        public const string IpcUrlFormat = @"ipc://{0}{1}{2}/{3}";
        public const string PortNameValue = @"PerfTuneServicePort";
        public const string PortNameSeparator = @":";

        /// <summary>
        /// Starts non-null, so a file without this element still leaves a usable object after
        /// loading.
        /// </summary>
        public ManualTuneConfig ManualTune = new ManualTuneConfig();

        public PerfTuneConfig() { }

        public static PerfTuneConfig LoadConfiguration(string file_name) {
            PerfTuneConfig ptc;
            XmlSerializer s = new XmlSerializer(typeof(PerfTuneConfig));
            // FileMode.Open throws if the file is missing rather than creating it.
            using (FileStream fs = new FileStream(file_name, FileMode.Open)) {
                XmlReaderSettings settings = new XmlReaderSettings();
                // A document containing a DTD makes Deserialize throw instead of processing it,
                // and the null resolver keeps external resources from being fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(fs, settings)) {
                    ptc = (PerfTuneConfig)s.Deserialize(reader);
                }
            }
            return ptc;
        }

        public static void SaveConfiguration(string file_name, PerfTuneConfig ptc) {

            XmlSerializer s = new XmlSerializer(typeof(PerfTuneConfig));
            // FileMode.Create truncates an existing file, so the saved XML fully replaces the old
            // contents.
            using (FileStream fs = new FileStream(file_name, FileMode.Create)) {
                s.Serialize(fs, ptc);
            }
        }


        /// <summary>
        /// Static, so XmlSerializer neither writes nor reads it; its value comes only from code.
        /// </summary>
        public static int MaxChannels = 48;

    }

    public class InputParameters {

        public enum AutoTune {
            AllowReboots,
            TuningTarget,
            OptimizeCPU,
            OptimizePCIe,
            OptimizeMemory,
            OptimizeSATA,
            OptimizePCI,
            TuningTime,
            SpecLimit,
            NoiseLimit,
            NumCaseFans,
	        CpuCooler,
	        GmchCooler
        }


        public enum ManualTuning
        {
            CpuMultiplier,
	        CpuHostClockFrequency,
 	        CpuVoltage,

	        FsbVoltage,
	        MchVoltage,
	        MemoryFrequencyMhz,
	        ReferenceFrequencyMhz,
	        MemoryVoltage,
	        FsbLatch,

	        tCL,
	        tRCD,
	        tRP,
	        tRASmin,

	        CPC,
	        tWR,

	        PcieFrequency,
	        PciFrequency,
	        CoolingAndThermals,
        }
    }

    [Serializable()]
    public struct UsageRangeData
    {
        /// <summary>
        /// Nothing enforces ordering such as RangeMin not exceeding RangeMax; unset fields stay 0.
        /// </summary>
        public float RangeMin;
	    public float RangeMax;
	    public float NominalMin;
	    public float NominalMax;
	    public float HighWarningThreshold;
    }

    [Serializable()]
    public struct ZoneTemperatureRangeData
    {
        public float RangeMin;
	    public float RangeMax;
	    public float NominalMin;
	    public float NominalMax;
	    public float HighWarningThreshold;
    }
}
