/*
 * Builds a table of voltage ceilings once, at construction, from the processor type reported by
 * the platform detection service resolved through IoC. GetVoltageMaximum reads this table. Any
 * voltage that has no entry reports double.MaxValue, which means it is not limited.
 */
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PlatformDetection;
using Intel.Utilities;


namespace Intel.PerfTune.AutoTune
{
    class AutoTuneConstraints
    {
        private Dictionary<ConfigurableVoltages, double> voltageMaximums = new Dictionary<ConfigurableVoltages, double>();

        public AutoTuneConstraints()
        {
            // Add throws on a duplicate key, so the table must be filled only this once, from the
            // constructor.
            InitializeMaxVoltageConstraints();
        }

        public double GetVoltageMaximum(ConfigurableVoltages voltage)
        {
            double max;
            if (!voltageMaximums.TryGetValue(voltage, out max))
            {
                // A voltage missing from the table is unbounded. For example, on a Haswell client
                // only CpuVoltage has an entry, so VCCIN returns double.MaxValue.
                max = double.MaxValue;
            }

            return max;
        }

        private void InitializeMaxVoltageConstraints()
        {
            IPlatformDetection detection = IoC.Resolve<IPlatformDetection>();
            ProcessorType type = detection.GetProcessorType();

            // Only the Sandy Bridge types get four ceilings. Every other type, including any not
            // named here, reaches default and gets only the CpuVoltage limit.
            switch (type)
            {
                case ProcessorType.SandyBridge_Client:
                case ProcessorType.SandyBridge_Corporate:
                case ProcessorType.SandyBridge_Embedded:
                case ProcessorType.SandyBridge_EP:
                case ProcessorType.SandyBridge_EX:
                    voltageMaximums.Add(ConfigurableVoltages.VCCIN, 1.35);
                    voltageMaximums.Add(ConfigurableVoltages.LoadLineCorrectedVoltage, 1.35);
                    voltageMaximums.Add(ConfigurableVoltages.UncoreVoltage, 1.34);
                    voltageMaximums.Add(ConfigurableVoltages.CpuVoltage, 1.64);
                    break;

                case ProcessorType.IvyBridge_Client:
                case ProcessorType.Haswell_Client:
                case ProcessorType.Broadwell_Client:
                case ProcessorType.IvyBridge_Corporate:
                case ProcessorType.IvyBridge_Embedded:
                default:
                    voltageMaximums.Add(ConfigurableVoltages.CpuVoltage, 1.64);
                    break;
            }
        }
    }
}
