namespace Intel.PerfTune.Contracts
{
    public static class Contract
    {
        // A trace assert: failed assertions are logged as errors instead of thrown,
        // so all of them end up in one place for easier analysis.
        public static void Assert(bool expression, string description)
        {
            // Never throws, so execution always continues past a failed assertion; the message is
            // built only on failure.
            if (!expression)
            {
                Intel.PerfTune.Instrumentation.Core.Logger.TraceError("Assertion has occurred: " + description);
            }
        }
    }    
}
