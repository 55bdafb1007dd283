using Intel.PerfTune.Instrumentation.AutoTune;

namespace IccAccess
{
    /// <summary>
    /// This class is chock full of handy static methods.
    /// </summary>
    internal class UtilityMethods
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="UtilityMethods" /> class from being created.
        /// </summary>
        private UtilityMethods()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Given an ICC status code, returns the proper subclass of IntegratedClockException based upon its type.
        /// </summary>
        /// <param name="message">The message to set on the exception, or null to form it automatically.</param>
        /// <param name="status">The ICC lib error code to analyze</param>
        /// <returns>An exception based upon ICC's status</returns>
        internal static IntegratedClockException MakeIccException(string message, IccLibStatus status)
        {
            // This maps ICC statuses to exception types so callers can catch by kind. MEI,
            // firmware and hardware-support failures become MeiException. ClockNotOwned becomes
            // ClockOwnershipException.
            switch (status)
            {
                case IccLibStatus.MeiInitializationFailed:
                case IccLibStatus.MeiConnectionFailed:
                case IccLibStatus.UnexpectedFirmwareError:
                case IccLibStatus.UnsupportedHardware:
                    return new MeiException(message);

                case IccLibStatus.ClockNotOwned:
                    return new ClockOwnershipException(message);

                // Every other status, including any value with no case above, falls back to the
                // base IntegratedClockException.
                default:
                    return new IntegratedClockException(message);
            }
        }
        #endregion
    }
}
