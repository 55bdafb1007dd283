namespace Intel.PerfTune.Testing
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The memory stress test: the PerfTune stress program's memory test (PerfTuneStressTest MEM),
    /// which fills the available memory with blocks and copies and compares patterns in them.
    /// </summary>
    internal sealed class TestPerfTuneMemory : ProgramTestOperation
    {
        /// <summary>
        /// The size of the blocks the memory test works on (a multiple of its 4 KB page).
        /// </summary>
        private const int BufferSize = 4 * 1024 * 1024;

        public TestPerfTuneMemory(ITestUpdate testUpdate)
            : base(testUpdate, "MemoryStressTest", "PerfTuneStressTest.exe")
        {
        }

        protected override string GetArguments(TimeSpan? runTime)
        {
            // The arguments are mode, seconds and block size in bytes. A 60 s run gives "MEM 60
            // 4194304".
            return string.Format(CultureInfo.InvariantCulture, "MEM {0} {1}", Seconds(runTime), BufferSize);
        }
    }
}
