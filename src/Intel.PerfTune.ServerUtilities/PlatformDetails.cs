/*
 * Detects the platform once, in the constructor. The chipset is mapped from the processor type
 * reported by the resolved IPlatformDetection, and the PCI clock source and ratio are read from
 * the ACPI clock devices in the BIOS tables. The host clock device is checked before the PCI
 * Express one, and the first device that reports a PCI-derived clock sets both PCISource and
 * PCIRatio. Failures are logged rather than thrown, leaving the source UNDEFINED.
 */
using System;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// Details of the platform: the chipset, and the clock the PCI clock is derived from.
    /// </summary>
    public class PlatformDetails : IPlatformDetails
    {
        /// <summary>
        /// ACPI clock device implementation types that may carry the PCI clock.
        /// </summary>
        private const byte HostClockImplementationType = 0;
        private const byte PciExpressClockImplementationType = 1;

        public PlatformDetails()
        {
            // Chipset must be set first, because _DetectPciSource writes it to the log.
            Chipset = _DetectChipset();
            _DetectPciSource();
        }

        public PCIFrequencySource PCISource { get; private set; }

        public float PCIRatio { get; private set; }

        public ChipsetType Chipset { get; private set; }

        private static ChipsetType _DetectChipset()
        {
            switch (IoC.Resolve<IPlatformDetection>().GetProcessorType())
            {
                case ProcessorType.Bloomfield:
                case ProcessorType.Gulftown:
                    return ChipsetType.TYLERSBURG;
                case ProcessorType.LynnfieldClarkfield:
                case ProcessorType.Clarkdale:
                    return ChipsetType.IBEX_PEAK;
                case ProcessorType.Sandybridge:
                    return ChipsetType.COUGAR_POINT;
                default:
                    return ChipsetType.UNKNOWN;
            }
        }

        /// <summary>
        /// The BIOS clock table tells which clock the PCI clock is derived from, and by what ratio.
        /// </summary>
        private void _DetectPciSource()
        {
            // Stays UNDEFINED if neither device supplies the PCI clock or if reading the tables
            // throws.
            PCISource = PCIFrequencySource.UNDEFINED;
            try
            {
                IBiosTableAccess biosTables = IoC.Resolve<IBiosTableAccess>();
                if (_IsPciDerivedFrom(biosTables.GetAcpiClockDevice(HostClockImplementationType)))
                {
                    PCISource = PCIFrequencySource.HostClockFrequency;
                }
                else if (_IsPciDerivedFrom(biosTables.GetAcpiClockDevice(PciExpressClockImplementationType)))
                {
                    PCISource = PCIFrequencySource.PCIe;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so construction still succeeds; PCIRatio may then
                // keep its default of 0.
                LoggerBase<Logger>.TraceError("Unable to read the PCI clock source: " + ex.ToString());
            }
            LoggerBase<Logger>.Trace("Chipset: " + Chipset + ", PCI clock source: " + PCISource + ", ratio: " + PCIRatio);
        }

        private bool _IsPciDerivedFrom(IAcpiClockDevice clock)
        {
            // A missing device, or one whose clock is not PCI-derived, leaves PCIRatio untouched.
            if (clock == null || !clock.PciDerivedClock)
            {
                return false;
            }

            byte multiplier, divider;
            clock.GetPciRatio(out multiplier, out divider);
            // The float cast avoids integer division: multiplier 3 over divider 2 gives 1.5, not
            // 1. A zero divider gives infinity or NaN instead of an exception.
            PCIRatio = (float)multiplier / divider;
            return true;
        }
    }
}
