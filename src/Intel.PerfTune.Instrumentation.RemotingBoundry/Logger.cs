/*
 * Gives LoggerBase a fixed provider GUID string, a provider name and ShowSource set to true, so
 * static trace calls on this class use their own separate logger.
 */
namespace Intel.PerfTune.Instrumentation.RemotingBoundry
{
    using System;

    [CLSCompliant(false)]
    public class Logger : LoggerBase<Logger>, ILoggerInfo
    {
        public string ProviderGuid
        {
            get { return "{D1B152CB-19D1-4816-957C-6EC85CACF3F4}"; }
        }

        public string ProviderName
        {
            get { return "XTU-Remote"; }
        }

        public bool ShowSource
        {
            get { return true; }
        }
    }
}
