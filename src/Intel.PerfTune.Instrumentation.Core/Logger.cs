/*
 * Gives LoggerBase a fixed provider GUID string, a provider name and ShowSource set to true, so
 * static trace calls on this class use their own logger.
 */
namespace Intel.PerfTune.Instrumentation.Core
{
    using System;

    [CLSCompliant(false)]
    public class Logger : LoggerBase<Logger>, ILoggerInfo
    {
        public string ProviderGuid
        {
            get { return "{1F66312F-4623-4cce-8133-E9D73F3BAC46}"; }
        }

        public string ProviderName
        {
            get { return "XTU-Core"; }
        }

        public bool ShowSource
        {
            get { return true; }
        }
    }
}
