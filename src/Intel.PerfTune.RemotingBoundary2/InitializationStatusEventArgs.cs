using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Server initialization progressed, failed in a step, or completed.
    /// </summary>
    [Serializable]
    public class InitializationStatusEventArgs : EventArgs
    {
        /// <summary>
        /// The values are fixed here; the private setters keep handlers from changing them.
        /// OccurredError marks a failed step.
        /// </summary>
        public InitializationStatusEventArgs(bool isComplete, bool occurredError, string message)
        {
            IsComplete = isComplete;
            OccurredError = occurredError;
            Message = message;
        }

        public bool IsComplete { get; private set; }

        public bool OccurredError { get; private set; }

        public string Message { get; private set; }
    }
}
