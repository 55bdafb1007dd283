namespace Intel.PerfTune.AutoTune
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The auto-tuning engine the handler runs and saves between reboots; the state machine lives in
    /// <see cref="AbstractAutoTuneEngine"/>.
    /// </summary>
    [Serializable]
    class AutoTuneEngine : AbstractAutoTuneEngine
    {
        public AutoTuneEngine(ITuningFunctions functions)
            : base(functions)
        {
        }

        /// <summary>
        /// Deserialization constructor that BinaryFormatter calls when the handler reloads a saved
        /// .AutoTuneState file.
        /// </summary>
        protected AutoTuneEngine(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
