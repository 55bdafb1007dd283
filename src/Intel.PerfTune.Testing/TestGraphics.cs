namespace Intel.PerfTune.Testing
{
    using System;

    /// <summary>
    /// The graphics stress test: the graphics stress program, which loads the integrated
    /// graphics for the time asked ("time") or until it is stopped ("infinite").
    /// </summary>
    internal sealed class TestGraphics : ProgramTestOperation
    {
        public TestGraphics(ITestUpdate testUpdate)
            : base(testUpdate, "GraphicsStressTest", "GraphicsStressTest.exe")
        {
        }

        protected override string GetArguments(TimeSpan? runTime)
        {
            // With no run time the argument is "infinite". Otherwise it is "time" and the seconds,
            // as "time 90".
            return runTime.HasValue ? "time " + Seconds(runTime) : "infinite";
        }
    }
}
