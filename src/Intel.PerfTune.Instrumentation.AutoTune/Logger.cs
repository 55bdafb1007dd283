/*
 * Gives LoggerBase a fixed provider GUID string, a provider name and ShowSource set to true, so
 * static trace calls on this class use their own logger.
 */
namespace Intel.PerfTune.Instrumentation.AutoTune
{
    using System;

    [CLSCompliant(false)]
    public class Logger : LoggerBase<Logger>, ILoggerInfo
    {
        public string ProviderGuid
        {
            get { return "{400CABB6-94D4-4de7-B0A8-DC31B467FCBB}"; }
        }

        public string ProviderName
        {
            get { return "XTU-Tune"; }
        }

        public bool ShowSource
        {
            get { return true; }
        }
    }
}
