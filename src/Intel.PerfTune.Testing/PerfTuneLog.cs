namespace Intel.PerfTune.Testing
{
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;

    /// <summary>
    /// The log of the testing service: the service's core log (Trace, TraceWarn, TraceError).
    /// </summary>
    internal sealed class PerfTuneLog : LoggerBase<Logger>
    {
    }
}
