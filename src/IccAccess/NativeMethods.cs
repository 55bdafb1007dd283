using System.Runtime.InteropServices;

namespace IccAccess
{
    /// <summary>
    /// The native method wrapper for C++/CLI code implementing P/Invoke-friendly methods for fetching data from
    /// the ICC library.
    /// </summary>
    internal class NativeMethods
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="NativeMethods" /> class from being created.
        /// </summary>
        private NativeMethods()
        {
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Exports the IccLibGetClockId from the supporting C++ CLI wrapper.  This method fetches
        /// the clock ids the IccLibApi offers for a usage.
        /// </summary>
        /// <param name="usage">A <see cref="ClockUsage"/> this clock is used for</param>
        /// <param name="clockIdMask">Returns the mask of applicable clock ids the clock grants this usage to (unsigned int)</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibGetClockId")]
        internal static extern IccLibStatus IccLibGetClockId(ClockUsage usage, ref uint clockIdMask);

        /// <summary>
        /// Gets the clock range for the clock.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <param name="range">A ref-param receiving the clock's range data</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibGetClockRange")]
        internal static extern IccLibStatus IccLibGetClockRange(byte clockId, ref ClockRange range);

        /// <summary>
        /// Gets the current clock settings from the hardware.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <param name="settings">A ref-param receiving the clock's current settings</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibGetCurrentClockSettings")]
        internal static extern IccLibStatus IccLibGetCurrentClockSettings(byte clockId, ref ClockSettings settings);

        /// <summary>
        /// Acquires the clock for the active MEI handle's process.  Without acquiring the clock, all settings calls to the clock will fail.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibAcquireCurrentSettingOwnership")]
        internal static extern IccLibStatus IccLibAcquireCurrentSettingOwnership(byte clockId);

        /// <summary>
        /// Releases the clock for the active MEI handle's process.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibReleaseCurrentSettingOwnership")]
        internal static extern IccLibStatus IccLibReleaseCurrentSettingOwnership(byte clockId);

        /// <summary>
        /// Sets the current clock settings of the desired clock control
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <param name="settings">An in/out param containing the clock settings to set the clock to.</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibSetCurrentClockSettings")]
        internal static extern IccLibStatus IccLibSetCurrentClockSettings(byte clockId, ref ClockSettings settings);

        /// <summary>
        /// Gets the next and previous frequency steps around the frequency given, to get the clock's step resolution.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <param name="currentFrequency">The frequency to step from</param>
        /// <param name="nextFrequency">A ref param receiving the next frequency step.</param>
        /// <param name="previousFrequency">A ref param receiving the previous frequency step.</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibGetClockFrequencyStep")]
        internal static extern IccLibStatus IccLibGetClockFrequencyStep(byte clockId, ulong currentFrequency, ref ulong nextFrequency, ref ulong previousFrequency);

        /// <summary>
        /// Gets the default boot settings for the specified clock.
        /// </summary>
        /// <param name="clockId">The clock id to interact with</param>
        /// <param name="settings">A ref param receiving the boot-up parameters of the clock.</param>
        /// <returns>The status of the function call.</returns>
        [DllImport("IccLibApiWrapperDll.dll", EntryPoint = "IccLibGetDefaultBootSettings")]
        internal static extern IccLibStatus IccLibGetDefaultBootSettings(byte clockId, ref ClockSettings settings);
        #endregion
    }
}
