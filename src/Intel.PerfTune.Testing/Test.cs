namespace Intel.PerfTune.Testing
{
    using System;
    using Intel.PerfTune.RemotingBoundary2;

    /// <summary>
    /// A test offered by the testing service, as consumers see it.
    /// </summary>
    [Serializable]
    internal sealed class Test : ITest
    {
        /// <summary>
        /// Serializable, so remoting passes consumers a copy that holds only the identifier.
        /// </summary>
        public Test(TestID id)
        {
            ID = id;
        }

        public TestID ID { get; private set; }
    }
}
