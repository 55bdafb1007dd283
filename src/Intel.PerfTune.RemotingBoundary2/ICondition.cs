using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A condition a profile manager rule depends on.
    /// </summary>
    public interface ICondition
    {
        /// <summary>
        /// ProfileRule passes the parameter it stores under this condition's name.
        /// </summary>
        bool Evaluate(string parameter);

        /// <summary>
        /// Raised when the condition may evaluate differently.
        /// </summary>
        event EventHandler Changed;
    }
}
