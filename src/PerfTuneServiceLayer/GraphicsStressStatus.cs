/*
 * Plain settable implementation of ITestStatus that carries progress, state, status text, test id
 * and user state for the graphics stress test.
 */
using Intel.PerfTune.RemotingBoundary2;

namespace PerfTuneServiceLayer {
    public class GraphicsStressStatus : ITestStatus {


        #region ITestStatus Members

        public double ProgressPercentage { get; set; }

        public TestState State { get; set; }

        public string Status { get; set; }

        public TestID Test { get; set; }

        public string UserState { get; set; }

        #endregion
    }
}
