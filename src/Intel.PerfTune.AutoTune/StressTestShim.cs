using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Utilities;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using System.Globalization;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Shim class to implement the IStressTest interface in terms of calls in the ITesting remoted interface.
    /// </summary>
    internal sealed class StressTestShim : IStressTest
    {
        private ITesting platformTesting;
        private TestID selectedTest;
        private ITestStatus testStatus;

        /// <summary>
        /// Private constructor to prevent using this class outside of static creation method
        /// </summary>
        /// <param name="mode">Stress test mode.</param>
        private StressTestShim(TestingModes mode)
        {
            // The ITesting service is resolved once per shim, so every call on this instance uses
            // that same instance.
            platformTesting = IoC.Resolve<ITesting>();
            switch (mode)
            {
                case TestingModes.Cpu:
                    selectedTest = new TestID("CpuStressTest");
                    break;
                case TestingModes.CpuMemory:
                    selectedTest = new TestID("MemoryStressTest");
                    break;
                // Only Cpu and CpuMemory map to a test. Disk and any other mode throw, so
                // CreateTestShim fails for them.
                case TestingModes.Disk:
                default:
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unhandled test mode: {0}.", mode));
            }
        }

        /// <summary>
        /// Creates a test shim with the specified test type.
        /// </summary>
        /// <param name="mode">Test suite/type combination.</param>
        /// <returns>Shim instance.</returns>
        public static IStressTest CreateTestShim(TestingModes mode)
        {
            return new StressTestShim(mode);
        }

        #region IStressTest Members

        /// <summary>
        /// Starts the stress test with the specified timespan.
        /// </summary>
        /// <param name="execTime">Total execution time to give the stress test.</param>
        public void Start(TimeSpan execTime)
        {
            // Refuses to start while any test instance is running, not just one of the selected
            // test.
            if (platformTesting.RunningTestInstances.Count > 0)
            {
                throw new InvalidOperationException("System testing already in progress.");
            }

            if (!platformTesting.Tests.Select(v => v.ID).Contains(selectedTest))
            {
                throw new InvalidOperationException("Selected test is not offered by the system testing facilities.");
            }

            // A shim runs only once. After the first Start, testStatus stays set, so Start throws
            // even after the test finishes, and a new shim is needed to run again.
            if (testStatus == null)
            {
                // The value is in Hz, or 0 when the speed could not be determined.
                decimal minTurboSpeed = this.CalculateMaxTurboSpeed();
                //reduce the speed by 50 Mhz to give leeway on thermal throttle
                Dictionary<ParamID, ValueID> atParams = null;
                // The minimum-speed parameter is sent only when a speed is known and the AT test
                // gate is not running. Otherwise atParams stays null and no minimum speed is
                // requested.
                if (minTurboSpeed > 0 && !HWValueCache.IsAtTestGateRunning)
                {
                    LoggerBase<Logger>.Trace("Starting stress test via AT with min speed of: " + minTurboSpeed);
                    // For example, 4,500,000,000 Hz becomes 4,450,000,000 Hz.
                    minTurboSpeed -= 50000000;
                    atParams = new Dictionary<ParamID, ValueID>();
                    atParams[new ParamID("MinimumProcessorSpeedRequired")] = new ValueID(minTurboSpeed);
                    LoggerBase<Logger>.Trace("Adjusted turbo speed is: " + minTurboSpeed);
                }
                else
                {
                    LoggerBase<Logger>.TraceError("No turbo speed found for at stress test");
                }
                testStatus = platformTesting.TestAsync(selectedTest, null, execTime, atParams);
                if (testStatus == null)
                {
                    throw new InvalidOperationException("System testing did not provide a valid test status interface.");
                }
            }
            else
            {
                throw new InvalidOperationException("Test already completed or in progress.");
            }
        }

        /// <summary>
        /// Join on the stress test (i.e. block the calling thread until the test completes).
        /// </summary>
        public void Join()
        {
            if (testStatus != null)
            {
                // Sleep(0) only gives up the rest of the time slice, so this polls continuously.
                // Any state other than Running, whether success or failure, ends the wait.
                while (testStatus.State == TestState.Running)
                {
                    Thread.Sleep(0);
                }
            }
            else
            {
                throw new InvalidOperationException("Test cannot be joined before it is ran.");
            }
        }

        /// <summary>
        /// Stops the stress test if it is currently running.
        /// </summary>
        public void Stop()
        {
            if (testStatus != null)
            {
                // Cancellation is keyed by the UserState of the status returned from TestAsync.
                platformTesting.CancelAsync(testStatus.UserState);
            }
            else
            {
                throw new InvalidOperationException("Test cannot be stopped before it is ran.");
            }
        }

        /// <summary>
        /// Determines if the stress test completed successfully and as such there is validation that stability has been reached at the level the operating system is configured.
        /// </summary>
        public bool TestSuccess
        {
            get
            {
                // The result is false before Start has been called. The other state properties
                // below behave the same way.
                bool retVal = false;
                if (testStatus != null)
                {
                    retVal = (TestState.Success == testStatus.State);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Indicates that the test was not completed successfully because it encountered a thermal excursion.
        /// </summary>
        public bool ThermalTripFailure
        {
            get
            {
                bool retVal = false;
                if (testStatus != null)
                {
                    retVal = (TestState.ThermalTripFailure == testStatus.State);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Indicates that the test was not completed successfully because the system couldn't execute at a minimum threshold speed.
        /// </summary>
        public bool MinSpeedFailure
        {
            get
            {
                bool retVal = false;
                if (testStatus != null)
                {
                    retVal = (TestState.MinSpeedFailure == testStatus.State);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether or not the stress test is running
        /// </summary>
        public bool IsRunning
        {
            get
            {
                bool retVal = false;
                if (testStatus != null)
                {
                    retVal = (TestState.Running == testStatus.State);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Calculates the turbo speed from the host clock frequency and the turbo ratio of the highest core count found.
        /// </summary>
        /// <returns>The max turbo speed</returns>
        private decimal CalculateMaxTurboSpeed()
        {

            try
            {
                ITuning tuningService = IoC.Resolve<ITuning>();
                //get the speed
                IKnob baseFrequencyKnob = null;
                if (tuningService.CurrentState.Knobs.ContainsKey(new KnobID("HostClockFrequency")))
                {
                    baseFrequencyKnob = tuningService.CurrentState.Knobs[new KnobID("HostClockFrequency")];
                }
                else
                {
                    LoggerBase<Logger>.TraceError("HCF Knob not found for calculating max turbo speed");
                }

                IKnob maxTurboRatioKnob = null;
                // Because later matches overwrite earlier ones, the highest core count from 1 to 8
                // that exists wins. If MaxTurboRatio1Core and MaxTurboRatio4Core both exist, the
                // 4-core ratio is used.
                for (int i = 1; i <= 8; i++)
                {
                    KnobID ratioKnob = new KnobID(string.Format("MaxTurboRatio{0}Core", i));
                    if (tuningService.CurrentState.Knobs.ContainsKey(ratioKnob))
                    {
                        maxTurboRatioKnob = tuningService.CurrentState.Knobs[ratioKnob];
                    }
                }
                if (maxTurboRatioKnob == null)
                {
                    LoggerBase<Logger>.TraceError("Max turbo ratio was not found");
                }

                if (baseFrequencyKnob != null && maxTurboRatioKnob != null)
                {
                    // A null operand counts as 0, which makes the product 0, so the caller sends
                    // no speed requirement.
                    decimal turboSpeed = (baseFrequencyKnob.Values.Active.Operand ?? 0) *
                        (maxTurboRatioKnob.Values.Active.Operand ?? 0);
                    LoggerBase<Logger>.Trace("Max turbo speed for stress found: "+turboSpeed);
                    // Scales by 1,000,000. For example, a host clock of 100 and a ratio of 45
                    // gives 4500, then 4,500,000,000, which matches the Hz units of the 50,000,000
                    // offset in Start.
                    return turboSpeed * 1000 * 1000;
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and yields 0, so a lookup problem never stops the stress
                // test from starting.
                LoggerBase<Logger>.TraceError("Unhandled exception occurred calculating max turbo speed: " + e.ToString());
            }
            //if we don't find the speed, just don't tell the stress test to do anything
            return 0;

        }

        #endregion
    }
}
