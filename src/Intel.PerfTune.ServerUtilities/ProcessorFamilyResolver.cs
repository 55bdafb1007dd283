namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// Resolves the processor family from the processor signature.
    /// </summary>
    public static class ProcessorFamilyResolver
    {
        #region Private Fields

        /// <summary>
        /// Ivy Bridge processor signature (family/model, stepping masked out).
        /// </summary>
        private const uint IvyBridgeProcessorModel = 0x000306A0;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Determines the processor family.
        /// </summary>
        /// <param name="cpuInfoEax">EAX of CPUID leaf 1 (the processor signature).</param>
        /// <returns>The processor family; None when the processor is not known.</returns>
        public static ProcessorFamily DetermineFamily(uint cpuInfoEax)
        {
            // The mask drops the stepping bits, so every stepping of a model maps to one family,
            // e.g. 0x000306A9 masks to 0x000306A0, Ivy Bridge.
            switch (cpuInfoEax & ProcessorModels.ProcessorFamilyTypeMask)
            {
                case ProcessorModels.NehalemProcessorBloomfieldModel:
                case ProcessorModels.NehalemProcessorClarksfieldModel:
                case ProcessorModels.NehalemProcessorEXModel:
                case ProcessorModels.WestmereProcessorGulftownModel:
                case ProcessorModels.WestmereProcessorClarkdaleModel:
                case ProcessorModels.WestmereProcessorEXModel:
                    return ProcessorFamily.Nehalem;

                case ProcessorModels.SandybridgeProcessorModel:
                case ProcessorModels.JaketownProcessorModel:
                    return ProcessorFamily.Sandybridge;

                case IvyBridgeProcessorModel:
                    return ProcessorFamily.IvyBridge;

                // Any model not listed, including later families, gives None.
                default:
                    return ProcessorFamily.None;
            }
        }

        #endregion Public Methods
    }
}
