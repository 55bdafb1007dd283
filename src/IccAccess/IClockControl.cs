using System.Security;

namespace IccAccess
{
    /// <summary>
    /// Provides settings control of the currently programmed frequency of a particular clock.
    /// </summary>
    public interface IClockControl
    {
        #region Public Methods and Operators

        /// <summary>
        /// Sets the clock's current frequency to the specified values.  The entire call will fail if any component of the set fails (safe to
        /// call multiple times until it works).
        /// </summary>
        /// <param name="newFrequency">New frequency settings.</param>
        /// <param name="newMode">The new SSC mode for the clock.  To turn off, check clock contents for SSC support from the acquired capabilities.</param>
        /// <param name="newSscPercent">The new SSC percentage.  This is modulo out of 150 where 150 is 1.5%.</param>
        /// <exception cref="System.ArgumentException">This will be thrown when any of the supplied parameters are invalid.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Will be thrown when values exceed the ICC lib's reported range.</exception>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        void SetCurentSettings(float newFrequency, SscMode newMode, ushort newSscPercent);

        /// <summary>
        /// Gets the supported SSC modes as defined by the hardware
        /// </summary>
        /// <returns>An array of SSC modes supported</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        SscMode[] GetSupportedSscModes();

        /// <summary>
        /// Gets the maximum SSC percentage setting for this clock.
        /// </summary>
        /// <returns>The maximum SSC percentage as per ICC</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        ushort GetMaximumSscPercent();

        /// <summary>
        /// Gets the clock's programmed maximum operating frequency to the specified values.
        /// Relevant ICC Details:  After MaxSupportedFreq, there is RangeFreqAllowableStepMulp1_MAX, RangeFreqMonoStep_MAX,
        /// RangeFreqMonoStepSelect_MAX, RangeFreqMulp2_MAX which are for FIVR GEAR and Monotonic Frequency steps (SKL and later CPUs).
        /// </summary>
        /// <returns>The clock's maximum operating frequency.</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        float GetMaximumSupportedFrequency();

        /// <summary>
        /// Gets the clock's programmed minimum operating frequency.
        /// Relevant ICC Details:  After MaxSupportedFreq, there is RangeFreqAllowableStepMulp1_MAX, RangeFreqMonoStep_MAX,
        /// RangeFreqMonoStepSelect_MAX, RangeFreqMulp2_MAX which are for FIVR GEAR and Monotonic Frequency steps (SKL and later CPUs).
        /// </summary>
        /// <returns>The clock's minimum operating frequency</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        float GetMinimumSupportedFrequency();

        /// <summary>
        /// Gets the clock's usages.
        /// </summary>
        /// <returns>An array of clock usage settings indicating what part of the device comprises the usage (e.g. thermal, graphics, processor)</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        ClockUsage[] GetSupportedUsages();

        /// <summary>
        /// Gets the default frequency value for the clock, which is what current frequency was set to when clock was acquired.
        /// </summary>
        /// <returns>The default operating frequency.</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        float GetDefaultFrequency();

        /// <summary>
        /// Gets the current operating frequency.
        /// </summary>
        /// <returns>The current operating frequency.</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        float GetCurrentFrequency();

        /// <summary>
        /// Gets the clock's default SSC mode.
        /// </summary>
        /// <returns>The default SSC mode.</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        SscMode GetDefaultSscMode();

        /// <summary>
        /// Gets the clock's current SSC mode.
        /// </summary>
        /// <returns>The current SSC mode</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        SscMode GetCurrentSscMode();

        /// <summary>
        /// Gets the clock's default SSC percent.
        /// </summary>
        /// <returns>The default SCC percent, representable out of 150 as the range is ~0.01% - 1.5%</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        ushort GetDefaultSscPercent();

        /// <summary>
        /// Gets the clock's current SSC percent.
        /// </summary>
        /// <returns>The current SSC percent, representable out of 150 as the range is ~0.01% - 1.5%</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        ushort GetCurrentSscPercent();

        /// <summary>
        /// Gets the supported clock frequency values for the clock, between its minimum and maximum values.
        /// </summary>
        /// <returns>An ordered array of the clock's frequency steps between minimum and maximum, in megahertz.</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        float[] GetSupportedFrequencies();

        /// <summary>
        /// Indicates whether the clock is read only or not.  This is determined based upon whether the frequency
        /// range indicates that the user cannot modify the frequency of the clock (e.g. min == max).
        /// </summary>
        /// <returns>True if the clock is read only (and does not allow modification).</returns>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        bool IsReadOnly();

        /// <summary>
        /// Acquires write (i.e. set new settings) permission from the ICC library over the specified clock.
        /// </summary>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        void AcquireWriteAccess();

        /// <summary>
        /// Releases write (i.e. set new settings) permission from the ICC library over the specified clock.
        /// </summary>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        void ReleaseWriteAccess();
        #endregion
    }
}
