namespace Intel.PerfTune.Testing
{
    using System;

    /// <summary>
    /// The processor stress test: LINPACK, which solves dense systems of linear equations
    /// on every logical processor and checks each solution, for the time asked.
    /// </summary>
    internal sealed class TestLinPac : ProgramTestOperation
    {
        public TestLinPac(ITestUpdate testUpdate)
            : base(testUpdate, "CpuStressTest", "Linpack.exe")
        {
        }

        protected override string GetArguments(TimeSpan? runTime)
        {
            // The seconds are the only argument. Without a run time this is "4294967295".
            return Seconds(runTime);
        }
    }
}
