/*
 * Turns the register values of CPUID leaf 1 into flag enums. Each pair of arrays is a lookup
 * table: entry i of a bit array names a register bit, and entry i of the matching flag array names
 * the flag added when that bit is 1, so the two arrays must keep the same length and order.
 * SetProcessorFeatureFlags walks the four tables and takes the logical processor count from EBX.
 * It then reads the extended CPUID leaves through an IMsrWrapper resolved from IoC, which can add
 * two more EDX flags.
 */
using System;
using Intel.Utilities;


namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// Decodes the CPUID feature bits into the processor feature and instruction set flags.
    /// </summary>
    public static class CpuIdWrapper
    {
        // CPUID leaf 1 EDX bit -> EdxProcessorFeatureFlags
        private static readonly int[] edxFeatureBits = { 0, 1, 3, 5, 6, 7, 9, 12, 16, 17, 22, 27, 28, 29 };
        /// <summary>
        /// Same order as edxFeatureBits: bit 0 gives FPU, and bit 29 gives TM.
        /// </summary>
        private static readonly EdxProcessorFeatureFlags[] edxFeatures =
        {
            EdxProcessorFeatureFlags.FPU, EdxProcessorFeatureFlags.VME, EdxProcessorFeatureFlags.PSE,
            EdxProcessorFeatureFlags.MSR, EdxProcessorFeatureFlags.PAE, EdxProcessorFeatureFlags.MCE,
            EdxProcessorFeatureFlags.APIC, EdxProcessorFeatureFlags.MTRR, EdxProcessorFeatureFlags.PAT,
            EdxProcessorFeatureFlags.PSE36, EdxProcessorFeatureFlags.ACPI, EdxProcessorFeatureFlags.SS,
            EdxProcessorFeatureFlags.HTT, EdxProcessorFeatureFlags.TM
        };

        // CPUID leaf 1 ECX bit -> EcxProcessorFeatureFlags
        private static readonly int[] ecxFeatureBits = { 5, 6, 7, 8, 17, 18, 21 };
        /// <summary>
        /// Matches ecxFeatureBits entry by entry; for example, ECX bit 21 gives x2APIC.
        /// </summary>
        private static readonly EcxProcessorFeatureFlags[] ecxFeatures =
        {
            EcxProcessorFeatureFlags.VMX, EcxProcessorFeatureFlags.SMX, EcxProcessorFeatureFlags.EIST,
            EcxProcessorFeatureFlags.TM2, EcxProcessorFeatureFlags.PCID, EcxProcessorFeatureFlags.DCA,
            EcxProcessorFeatureFlags.x2APIC
        };

        // CPUID leaf 1 EDX bit -> ProcessorInstructionSets
        private static readonly int[] edxInstructionBits = { 4, 23, 25, 26 };
        /// <summary>
        /// ProcessorInstructionSets flags come from both EDX and ECX and are combined with OR into
        /// one value.
        /// </summary>
        private static readonly ProcessorInstructionSets[] edxInstructions =
        {
            ProcessorInstructionSets.TSC, ProcessorInstructionSets.MMX, ProcessorInstructionSets.SSE,
            ProcessorInstructionSets.SSE2
        };

        // CPUID leaf 1 ECX bit -> ProcessorInstructionSets
        private static readonly int[] ecxInstructionBits = { 0, 9, 19, 20, 25, 28 };
        private static readonly ProcessorInstructionSets[] ecxInstructions =
        {
            ProcessorInstructionSets.SSE3, ProcessorInstructionSets.SSSE3, ProcessorInstructionSets.SSE4_1,
            ProcessorInstructionSets.SSE4_2, ProcessorInstructionSets.AESNI, ProcessorInstructionSets.AVX
        };

        // CPUID leaf 0x80000001 EDX bits
        private static readonly int extendedEdxExecuteDisableBit = 20;
        private static readonly int extendedEdxIntel64Bit = 29;

        /// <summary>
        /// Sets the processor feature flags from CPUID leaf 1 (EAX, EBX, ECX, EDX) and, where the
        /// processor has it, from the extended features leaf.
        /// </summary>
        public static void SetProcessorFeatureFlags(Array cpuInfo,
                                                    out ProcessorInstructionSets instructionSets,
                                                    out EcxProcessorFeatureFlags ecxFeatureFlags,
                                                    out EdxProcessorFeatureFlags edxFeatureFlags,
                                                    out byte logicalProcsPerPackage)
        {
            // cpuInfo holds EAX to EDX at indexes 0 to 3, and EAX is not read. The unboxing casts
            // need UInt32 elements, or an InvalidCastException is thrown.
            UInt32 ebx = (UInt32)cpuInfo.GetValue(1);
            UInt32 ecx = (UInt32)cpuInfo.GetValue(2);
            UInt32 edx = (UInt32)cpuInfo.GetValue(3);

            // The outputs start at zero, so only bits found set add flags.
            instructionSets = (ProcessorInstructionSets)0;
            ecxFeatureFlags = (EcxProcessorFeatureFlags)0;
            edxFeatureFlags = (EdxProcessorFeatureFlags)0;

            // For example, edx = 0x11 has bits 0 and 4 set: this loop adds FPU, and the EDX
            // instruction loop below adds TSC.
            for (int i = 0; i < edxFeatureBits.Length; i++)
            {
                if (IsBitSet(edx, edxFeatureBits[i])) edxFeatureFlags |= edxFeatures[i];
            }
            for (int i = 0; i < ecxFeatureBits.Length; i++)
            {
                if (IsBitSet(ecx, ecxFeatureBits[i])) ecxFeatureFlags |= ecxFeatures[i];
            }
            for (int i = 0; i < edxInstructionBits.Length; i++)
            {
                if (IsBitSet(edx, edxInstructionBits[i])) instructionSets |= edxInstructions[i];
            }
            for (int i = 0; i < ecxInstructionBits.Length; i++)
            {
                if (IsBitSet(ecx, ecxInstructionBits[i])) instructionSets |= ecxInstructions[i];
            }

            // EBX bits 23:16 - logical processors per physical package
            logicalProcsPerPackage = (byte)((ebx >> 16) & 0xFF);

            var msrWrapper = IoC.Resolve<IMsrWrapper>();
            Array extendedInfo;
            // EAX of this leaf is taken as the highest extended leaf available. The extended
            // features leaf is read only when that value reaches it; otherwise DEP and EM64T stay
            // unset.
            msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_EXTENDED_FUNCTION_COUNT, out extendedInfo);
            if ((UInt32)extendedInfo.GetValue(0) >= (UInt32)ProcessorInfoType.PROCESSOR_EXTENDED_FEATURES)
            {
                msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_EXTENDED_FEATURES, out extendedInfo);
                // Only EDX (index 3) of the extended leaf is used, and its bits 20 and 29 give DEP
                // and EM64T.
                UInt32 extendedEdx = (UInt32)extendedInfo.GetValue(3);
                if (IsBitSet(extendedEdx, extendedEdxExecuteDisableBit)) edxFeatureFlags |= EdxProcessorFeatureFlags.DEP;
                if (IsBitSet(extendedEdx, extendedEdxIntel64Bit)) edxFeatureFlags |= EdxProcessorFeatureFlags.EM64T;
            }
        }

        /// <summary>
        /// Tests one bit by masking; for example, bit 5 of 0x20 is set. Every bit index in the
        /// tables lies in 0 to 31.
        /// </summary>
        private static bool IsBitSet(UInt32 register, int bit)
        {
            return (register & (1U << bit)) != 0;
        }
    }
}
