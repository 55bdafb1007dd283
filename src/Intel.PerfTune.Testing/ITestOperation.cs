/*
 * Contract for one stress test; the manager calls Configure then Start, and forwards cancels and
 * turbo readings.
 */
namespace Intel.PerfTune.Testing
{
    using System;
    using System.Collections.Generic;
    using Intel.Utilities;
    using Intel.PerfTune.RemotingBoundary2;

    internal interface ITestOperation
    {
        void Configure(string userState, TimeSpan? runTime, IDictionary<ParamID, ValueID> config);
        void Start();
        void Cancel();
        void ThermalTriggerCancel();
        void Join();
        Boolean TestSuccess { get; }
        Boolean TestCompleted { get; }

        /// <summary>
        /// Its ID keys the manager's available-test table, so it must be unique.
        /// </summary>
        ITest TestData { get; }

        void UpdateTurboSpeed(decimal speed);
    }
}
