using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Security;

using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.AutoTune;
using Intel.XTU.Common.Privileges;

namespace IccAccess
{
    /// <summary>
    /// A concrete (non-mock) version of the ClockControl.  This class is not meant to be used directly.  Instead, please
    /// use whatever clock factory was provided to consumers of this DLL.
    /// </summary>
    internal class ConcreteClockControl : IClockControl
    {
        #region Constants and Fields

        // Converts the frequency values used by the ICC lib to megahertz, the unit exposed by this class.
        protected const float IccFrequencyConversionFactor = 1e+6f;

        /// <summary>
        /// This identifies the clock in every ICC lib call. It is set once in the constructor and
        /// never changed.
        /// </summary>
        protected byte clockId;
        /// <summary>
        /// This tracks whether this instance holds ICC ownership. Acquire and release call the lib
        /// only when this flag says the state would change.
        /// </summary>
        protected bool hasWriteAccess;

        /// <summary>
        /// There are three independent caches, each with its own acquired flag. Current settings
        /// are cleared after every successful set. Clock range and default boot settings are only
        /// refilled when a fetch passes forceRefresh as true.
        /// </summary>
        protected bool currentSettingsDataAcquired;
        /// <summary>
        /// All cached frequencies are in megahertz: the ICC lib values divided by
        /// IccFrequencyConversionFactor.
        /// </summary>
        protected float currentFrequency;
        protected SscMode currentSscMode;
        protected ushort currentSscPercent;

        /// <summary>
        /// One ICC range call fills everything from here to supportedClockUsages. IsReadOnly, the
        /// frequency bounds, the SSC checks and the factory's usage search all depend on it.
        /// </summary>
        protected bool clockRangeDataAcquired;
        protected float frequencyMaximum;
        protected float frequencyMinimum;
        /// <summary>
        /// This holds only the modes the clock allows. When it allows none, it holds exactly
        /// SscMode.None, so it is never empty once filled.
        /// </summary>
        protected SscMode[] supportedSscModes;
        protected byte maximumSscPercent;
        protected ClockUsage[] supportedClockUsages;

        /// <summary>
        /// Boot defaults are read once. No method in this class clears this flag.
        /// </summary>
        protected bool defaultSettingsDataAcquired;
        protected float defaultFrequency;
        protected SscMode defaultSscMode;
        protected ushort defaultSscPercent;

        /// <summary>
        /// Is set on first successful call to GetSupportedFrequencies and never reset.  If set, this avoids multiple calls into the ICC lib, which
        /// can be slow.
        /// </summary>
        protected bool supportedClockFrequenciesAcquired;

        /// <summary>
        /// Cache of supported clock stepping values in MHz.
        /// </summary>
        protected float[] supportedClockFrequencies;

        /// <summary>
        /// This object is used for locking multiple ICC "settings" callers (people calling Get* and Set* at same time).
        /// </summary>
        protected readonly object ClockObjectLock = new object();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConcreteClockControl" /> class to analyze clock metrics
        /// </summary>
        /// <param name="clockId">The existing clock ID we're going to manipulate in this class</param>
        internal ConcreteClockControl(byte clockId)
        {
            // No ICC call happens here; all data is fetched lazily on first use. That keeps it
            // cheap for the factory to create a control for every id in a mask.
            this.clockId = clockId;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Sets the clock's current frequency to the specified values.  The entire call will fail if any component of the set fails (safe to
        /// call multiple times until it works).
        /// </summary>
        /// <param name="newFrequency">New requested operating frequency, in megahertz.</param>
        /// <param name="newMode">The new SSC mode for the clock.  To turn off, check clock contents for SSC support from the acquired capabilities.</param>
        /// <param name="newSscPercent">The new SSC percentage.  This is modulo out of 150 where 150 is 1.5%.</param>
        /// <exception cref="System.ArgumentException">This will be thrown when any of the supplied parameters are invalid.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Will be thrown when values exceed the ICC lib's reported range.</exception>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when caller lacks administrative-level access rights.</exception>
        public void SetCurentSettings(float newFrequency, SscMode newMode, ushort newSscPercent)
        {
            LoggerBase<Logger>.Trace("Set current settings in ICC called");

            // This is checked before any validation, so a caller without admin rights never
            // reaches the cached data or the ICC lib.
            if (!Privilege.IsAdmin)
            {
                LoggerBase<Logger>.TraceError("Admin check failed for ICC");
                throw new SecurityException("Caller must have administrative privileges.");
            }

            // Check requested frequency setting...
            if (newFrequency < this.GetMinimumSupportedFrequency() || newFrequency > this.GetMaximumSupportedFrequency())
            {
                LoggerBase<Logger>.TraceError("Frequnecy was not within min max range");
                throw new ArgumentOutOfRangeException("newFrequency", "Frequency is outside the minimum/maximum bounds.");
            }

            // ...at this point, it's within range, so ensure it's a supported increment.
            bool frequencyStepFound = false;
            // The comparison uses exact float equality against the cached step list. A frequency
            // must be passed as read from GetSupportedFrequencies, since a value computed
            // independently can miss by rounding. Only the first call walks the ICC lib, and that
            // call can throw.
            for (int i = 0; i < this.GetSupportedFrequencies().Length && !frequencyStepFound; ++i)
            {
                if (this.GetSupportedFrequencies()[i] == newFrequency)
                {
                    frequencyStepFound = true;
                }
            }

            if (!frequencyStepFound)
            {
                LoggerBase<Logger>.TraceError("New ICC frequency was not supported");
                throw new ArgumentException("Frequency is not supported.", "newFrequency");
            }

            // Check requested SSC Mode
            bool sscModeSupported = false;
            // This list always holds at least one mode. On a clock without SSC support, only
            // SscMode.None passes.
            foreach (SscMode knownMode in this.GetSupportedSscModes())
            {
                if (knownMode == newMode)
                {
                    sscModeSupported = true;
                }
            }

            if (!sscModeSupported)
            {
                LoggerBase<Logger>.TraceError("SCC Mode not supported correctly");
                throw new ArgumentException("SSC mode is not supported for this clock", "newMode");
            }

            // Check record SSC Percentage
            if (newSscPercent > this.GetMaximumSscPercent())
            {
                LoggerBase<Logger>.TraceError("SSC Percentage is out of range");
                throw new ArgumentOutOfRangeException("newSscPercent", "Value exceeds maximum SSC percentage");
            }

            // At this point, the user supplied parameters are cleaned up and safe to pass into the native lib.
            ClockSettings newSettings = default(ClockSettings);
            // This converts megahertz back to the ICC lib's unit. For example, 100.0 becomes
            // 100000000. The ulong cast truncates any fractional part.
            newSettings.Frequency = (ulong)(newFrequency * IccFrequencyConversionFactor);
            newSettings.Mode = newMode;
            // The cast cannot lose data here: newSscPercent has been checked against
            // GetMaximumSscPercent, which comes from a byte field.
            newSettings.SscPercent = (byte)newSscPercent;

            LoggerBase<Logger>.Trace("About to call ICC library with new frequency: " + newSettings.Frequency);
            LoggerBase<Logger>.Trace("About to call ICC library with new SSC Percent: " + newSscPercent);
            // The ICC lib rejects this call unless write access to the clock is held. Its own
            // status codes, such as ClockNotOwned, are raised through MakeIccException.
            IccLibStatus status = NativeMethods.IccLibSetCurrentClockSettings(this.clockId, ref newSettings);
            LoggerBase<Logger>.Trace("Done calling ICC set current clock settings");

            if (status != IccLibStatus.Success)
            {
                LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " failed to set new clock (" + this.clockId.ToString(CultureInfo.InvariantCulture) + ") settings: " + status.ToString());
                string message = "Failed to set new clock (" + this.clockId.ToString(CultureInfo.InvariantCulture) + ") settings: " + status.ToString();
                throw UtilityMethods.MakeIccException(message, status);
            }

            // Setting current settings is the only thing that will change these results, so only the current settings
            // cache needs to be reset here.
            this.currentSettingsDataAcquired = false;
        }

        /// <summary>
        /// Gets the supported SSC modes as defined by the hardware
        /// </summary>
        /// <returns>An array of SSC modes supported</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public SscMode[] GetSupportedSscModes()
        {
            // Every public member checks admin rights itself before touching the cache or the ICC
            // lib, so no entry point skips the check.
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetClockRangeData(false);
            // This returns the cached array itself. A change made by the caller alters what later
            // calls and SetCurentSettings validation see.
            return this.supportedSscModes;
        }

        /// <summary>
        /// Gets the maximum SSC percentage setting for this clock.
        /// </summary>
        /// <returns>The maximum SSC percentage as per ICC.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public ushort GetMaximumSscPercent()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetClockRangeData(false);
            return this.maximumSscPercent;
        }

        /// <summary>
        /// Gets the clock's programmed maximum operating frequency to the specified values.
        /// Relevant ICC Details:  After MaxSupportedFreq, there is RangeFreqAllowableStepMulp1_MAX, RangeFreqMonoStep_MAX,
        /// RangeFreqMonoStepSelect_MAX, RangeFreqMulp2_MAX which are for FIVR GEAR and Monotonic Frequency steps (SKL and later CPUs -
        /// not part of the public API currently).
        /// </summary>
        /// <returns>The clock's maximum operating frequency.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public float GetMaximumSupportedFrequency()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetClockRangeData(false);
            return this.frequencyMaximum;
        }

        /// <summary>
        /// Gets the clock's programmed minimum operating frequency.
        /// Relevant ICC Details:  After MaxSupportedFreq, there is RangeFreqAllowableStepMulp1_MAX, RangeFreqMonoStep_MAX,
        /// RangeFreqMonoStepSelect_MAX, RangeFreqMulp2_MAX which are for FIVR GEAR and Monotonic Frequency steps (SKL and later CPUs -
        /// not part of the public API currently).
        /// </summary>
        /// <returns>The clock's minimum operating frequency</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public float GetMinimumSupportedFrequency()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetClockRangeData(false);
            return this.frequencyMinimum;
        }

        /// <summary>
        /// Gets the clock's supported usages.
        /// </summary>
        /// <returns>An array of the usages this clock supports.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public ClockUsage[] GetSupportedUsages()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetClockRangeData(false);
            return this.supportedClockUsages;
        }

        /// <summary>
        /// Gets the default frequency value for the clock, which is what current frequency was set to when clock was acquired.
        /// </summary>
        /// <returns>The default operating frequency.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public float GetDefaultFrequency()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetDefaultSettingsData(false);
            return this.defaultFrequency;
        }

        /// <summary>
        /// Gets the current frequency, in megahertz, that the clock is set to.
        /// </summary>
        /// <returns>The current frequency of the clock, in megahertz.</returns>
        public float GetCurrentFrequency()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            // The ICC lib is read again only after a successful SetCurentSettings has cleared the
            // current-settings flag.
            this.GetCurrentSettingsData(false);

            return this.currentFrequency;
        }

        /// <summary>
        /// Gets the clock's default SSC mode.
        /// </summary>
        /// <returns>The default SSC mode.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public SscMode GetDefaultSscMode()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetDefaultSettingsData(false);
            return this.defaultSscMode;
        }

        /// <summary>
        /// Gets the current SSC mode.
        /// </summary>
        /// <returns>The current SSC mode.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public SscMode GetCurrentSscMode()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetCurrentSettingsData(false);
            return this.currentSscMode;
        }

        /// <summary>
        /// Gets the clock's default SSC percent.
        /// </summary>
        /// <returns>The default SCC percent, representable out of 150 as the range is ~0.01% - 1.5%</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public ushort GetDefaultSscPercent()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetDefaultSettingsData(false);
            return this.defaultSscPercent;
        }

        /// <summary>
        /// Gets the clock's current SSC percent.
        /// </summary>
        /// <returns>The current SSC percent, representable out of 150 as the range is ~0.01% - 1.5%</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public ushort GetCurrentSscPercent()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            this.GetCurrentSettingsData(false);
            return this.currentSscPercent;
        }

        /// <summary>
        /// Gets the supported clock frequency step values for the clock, between its minimum and maximum values.
        /// </summary>
        /// <returns>An ordered array of the clock's frequency steps between minimum and maximum, in megahertz.</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the information.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public float[] GetSupportedFrequencies()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            // The whole walk runs under the instance lock. The min and max getters take the same
            // lock again, which a Monitor allows on the same thread.
            lock (this.ClockObjectLock)
            {
                if (!this.supportedClockFrequenciesAcquired)
                {
                    // Start off by stepping from the minimum frequency:
                    ulong minimumFrequency = (ulong)(this.GetMinimumSupportedFrequency() * IccFrequencyConversionFactor);
                    ulong nextFrequency = 0;
                    ulong previousFrequncy = 0;
                    // Querying from the minimum gives the first step above it in nextFrequency.
                    IccLibStatus status = NativeMethods.IccLibGetClockFrequencyStep(this.clockId, minimumFrequency, ref nextFrequency, ref previousFrequncy);
                    if (status != IccLibStatus.Success)
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock frequency step: " + status);
                        string message = "Failed to get clock frequency stepping: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }

                    // Take one more step to learn the size of a frequency step.
                    ulong frequencyStepAfterMinimum = 0;
                    ulong frequncyStepForMinimum = 0;
                    // Querying from that first step gives the step after it. The difference
                    // between the two gives the step size. For example, steps of 100.0, 100.1 and
                    // 100.2 MHz give a step of 0.1 MHz.
                    status = NativeMethods.IccLibGetClockFrequencyStep(this.clockId, nextFrequency, ref frequencyStepAfterMinimum, ref frequncyStepForMinimum);
                    if (status != IccLibStatus.Success)
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock frequency step: " + status);
                        string message = "Failed to get clock frequency stepping: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }

                    // The first supported frequency is the larger of the minimum and the step preceding the first step.
                    ulong sscOffsetSeveral = Math.Max(minimumFrequency, frequncyStepForMinimum);

                    // Size of a single frequency step:
                    ulong dynamicFrequencyStep = frequencyStepAfterMinimum - nextFrequency;

                    ulong maximumFrequency = (ulong)(this.GetMaximumSupportedFrequency() * IccFrequencyConversionFactor);

                    // +100 leaves headroom so that all results can be cached.
                    this.supportedClockFrequencies = new float[(int)((maximumFrequency - minimumFrequency) / dynamicFrequencyStep) + 100];

                    // The array holds the number of whole steps between min and max, plus 100
                    // spare slots. For example, 100 to 101 MHz in 0.1 MHz steps gives 10 + 100 =
                    // 110 slots, trimmed after the walk. Until the conversion loop, entries are in
                    // ICC units, not megahertz.
                    int i = 0;
                    this.supportedClockFrequencies[i++] = sscOffsetSeveral;

                    // Step up until the max frequency is reached:
                    while (nextFrequency < maximumFrequency)
                    {
                        // Each query starts from the last stored entry, cast back to ulong, so the
                        // walk advances one step per iteration.
                        status = NativeMethods.IccLibGetClockFrequencyStep(this.clockId, (ulong)this.supportedClockFrequencies[i - 1], ref nextFrequency, ref previousFrequncy);
                        if (status == IccLibStatus.Success)
                        {
                            // Only keep steps that do not exceed the maximum.
                            if (nextFrequency <= maximumFrequency)
                            {
                                // A step beyond the maximum is not stored. Because nextFrequency
                                // is then above the maximum, the loop ends.
                                this.supportedClockFrequencies[i++] = nextFrequency;
                            }
                        }
                        else
                        {
                            LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock frequency step: " + status);
                            string message = "Failed to get clock frequency stepping: " + status;
                            throw UtilityMethods.MakeIccException(message, status);
                        }
                    }

                    // This trims the array to the entries actually written.
                    Array.Resize(ref this.supportedClockFrequencies, i);

                    // Convert back into MHz for external output.
                    for (int j = 0; j < this.supportedClockFrequencies.Length; ++j)
                    {
                        // The conversion is done in place. Only after it does the cache use the
                        // same unit as the other getters.
                        this.supportedClockFrequencies[j] = this.supportedClockFrequencies[j] / IccFrequencyConversionFactor;
                    }

                    // The flag is set only after the whole walk succeeds. An ICC error partway
                    // leaves it clear, so the next call starts the walk over.
                    this.supportedClockFrequenciesAcquired = true;
                }
            }

            return this.supportedClockFrequencies;
        }

        /// <summary>
        /// Indicates whether the clock is read only or not.  This is determined based upon whether the frequency
        /// range indicates that the user cannot modify the frequency of the clock (e.g. min == max).
        /// </summary>
        /// <returns>True if the clock is read only (and does not allow modification).</returns>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to retrieve the status.</exception>
        public bool IsReadOnly()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            // A clock whose minimum equals its maximum has one frequency and is read only. The
            // factory prefers any clock for the usage that is not.
            return this.GetMaximumSupportedFrequency() - this.GetMinimumSupportedFrequency() == 0f;
        }

        /// <summary>
        /// Acquires write (i.e. set new settings) permission from the ICC library over the specified clock.
        /// </summary>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to set the new ownership settings.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public void AcquireWriteAccess()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            lock (this.ClockObjectLock)
            {
                // A second acquire while the flag is set makes no ICC call, so repeated calls on
                // one instance are harmless.
                if (!this.hasWriteAccess)
                {
                    IccLibStatus status = NativeMethods.IccLibAcquireCurrentSettingOwnership(this.clockId);
                    if (status != IccLibStatus.Success)
                    {
                        // The log treats this status as the clock already being owned. It is
                        // raised as ClockOwnershipException through MakeIccException and logged
                        // only as a warning.
                        if (status == IccLibStatus.ClockNotOwned)
                        {
                            LoggerBase<Logger>.TraceWarn(new StackFrame().GetMethod().Name + " failed to acquire clock ownerhsip - already owned");
                            throw UtilityMethods.MakeIccException(null, status);
                        }
                        else
                        {
                            LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " failed to acquire clock ownership: " + status);
                            string message = "Failed to acquire clock ownership: " + status;
                            throw UtilityMethods.MakeIccException(message, status);
                        }
                    }
                    else
                    {
                        // The flag is set only on success, so a failed acquire can simply be
                        // retried.
                        this.hasWriteAccess = true;
                    }
                }
            }
        }

        /// <summary>
        /// Releases write (i.e. set new settings) permission from the ICC library over the specified clock.
        /// </summary>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when the underlying system fails to set the new ownership settings.</exception>
        /// <exception cref="SecurityException">Thrown when user lacks administrative privileges.</exception>
        public void ReleaseWriteAccess()
        {
            if (!Privilege.IsAdmin)
            {
                throw new SecurityException("Caller must have administrative privileges.");
            }

            lock (this.ClockObjectLock)
            {
                // Without held access this is a no-op. That is the case when the factory releases
                // a clock that was never acquired.
                if (this.hasWriteAccess)
                {
                    IccLibStatus status = NativeMethods.IccLibReleaseCurrentSettingOwnership(this.clockId);
                    if (status == IccLibStatus.Success || status == IccLibStatus.ClockNotOwned)
                    {
                        // If the clock is no longer owned, there is nothing left to release.
                        this.hasWriteAccess = false;
                    }
                    else
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " failed to release clock ownership: " + status);
                        string message = "Failed to release clock ownership: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// This method gets the dynamic clock data per the protected fields object.
        /// </summary>
        /// <param name="forceRefresh">True to always refresh ICC, false to check if already fetched</param>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        protected void GetCurrentSettingsData(bool forceRefresh)
        {
            lock (this.ClockObjectLock)
            {
                // If we're forcing refresh or we've never fetched it...
                if (forceRefresh || !this.currentSettingsDataAcquired)
                {
                    ClockSettings settings = default(ClockSettings);
                    IccLibStatus status = NativeMethods.IccLibGetCurrentClockSettings(this.clockId, ref settings);
                    if (status == IccLibStatus.Success)
                    {
                        // The flag and fields are set together under ClockObjectLock, so another
                        // fetcher never sees the flag without the values.
                        this.currentSettingsDataAcquired = true;
                        // This converts ICC units to megahertz. For example, 100000000 becomes
                        // 100.0.
                        this.currentFrequency = (float)settings.Frequency / IccFrequencyConversionFactor;
                        this.currentSscMode = settings.Mode;
                        // The byte from the ICC lib is widened to the ushort used by the public
                        // API.
                        this.currentSscPercent = settings.SscPercent;
                    }
                    else
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock settings: " + status);
                        string message = "Failed to get clock settings: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }
                }
            }
        }

        /// <summary>
        /// This method gets the dynamic clock data per the protected fields object.
        /// </summary>
        /// <param name="forceRefresh">True to always refresh ICC, false to check if already fetched</param>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        protected void GetClockRangeData(bool forceRefresh)
        {
            lock (this.ClockObjectLock)
            {
                // If we're forcing refresh or we've never fetched it...
                if (forceRefresh || !this.clockRangeDataAcquired)
                {
                    ClockRange range = default(ClockRange);
                    IccLibStatus status = NativeMethods.IccLibGetClockRange(this.clockId, ref range);
                    if (status == IccLibStatus.Success)
                    {
                        this.clockRangeDataAcquired = true;
                        this.frequencyMaximum = (float)range.FrequencyMaximum / IccFrequencyConversionFactor;
                        this.frequencyMinimum = (float)range.FrequencyMinimum / IccFrequencyConversionFactor;

                        // Check ICC for bad data (max less than min)
                        if (this.frequencyMaximum < this.frequencyMinimum)
                        {
                            LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " - maximum reported frequency is less than minimum reported frequency.");
                            throw new IntegratedClockException("Maximum reported frequency is less than minimum reported frequency.");
                        }

                        // The array is sized by the number of SscMode values, which is four. That
                        // is enough for the three SSC flags or None, and it is trimmed below.
                        this.supportedSscModes = new SscMode[Enum.GetValues(typeof(SscMode)).Length];
                        int sscModeCount = 0;

                        // Modes are listed in the order Center, Down, Up, not in enum value order.
                        if (range.SscCenterAllowed != 0)
                        {
                            this.supportedSscModes[sscModeCount++] = SscMode.Center;
                        }

                        if (range.SscDownAllowed != 0)
                        {
                            this.supportedSscModes[sscModeCount++] = SscMode.Down;
                        }

                        if (range.SscUpAllowed != 0)
                        {
                            this.supportedSscModes[sscModeCount++] = SscMode.Up;
                        }

                        // No SSC mode is allowed, so only None is supported
                        if (sscModeCount == 0)
                        {
                            // This keeps the list non-empty, so SetCurentSettings accepts only
                            // None on such a clock.
                            this.supportedSscModes[sscModeCount++] = SscMode.None;
                        }

                        Array.Resize(ref this.supportedSscModes, sscModeCount);
                        this.maximumSscPercent = range.SscPercentMax;

                        // Usage is a ushort, so the BitArray has 16 bits, and bit i set adds the
                        // ClockUsage with value i. For example, on a little-endian machine, 0x0005
                        // yields usages 0 and 2.
                        BitArray supportedUsageBits = new BitArray(BitConverter.GetBytes(range.Usage));
                        this.supportedClockUsages = new ClockUsage[supportedUsageBits.Length];

                        int usageCount = 0;
                        for (int i = 0; i < supportedUsageBits.Length; i++)
                        {
                            if (supportedUsageBits[i])
                            {
                                this.supportedClockUsages[usageCount++] = (ClockUsage)i;
                            }
                        }

                        Array.Resize(ref this.supportedClockUsages, usageCount);

                        // A clock listing no usage can never match a factory lookup, so it is
                        // rejected as an ICC error.
                        if (this.supportedClockUsages.Length == 0)
                        {
                            LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " - clock found that doesn't support any usages");
                            throw new IntegratedClockException("No clock usages supported");
                        }
                    }
                    else
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock range: " + status);
                        string message = "Could not get clock range: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }
                }
            }
        }

        /// <summary>
        /// This method gets the boot clock data per the protected fields object.
        /// </summary>
        /// <param name="forceRefresh">True to always refresh ICC, false to check if already fetched</param>
        /// <exception cref="IccAccess.IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        protected void GetDefaultSettingsData(bool forceRefresh)
        {
            // Boot defaults do not change through this class, so only forceRefresh triggers a
            // second ICC read.
            lock (this.ClockObjectLock)
            {
                // If we're forcing refresh or we've never fetched it.
                if (forceRefresh || !this.defaultSettingsDataAcquired)
                {
                    ClockSettings settings = default(ClockSettings);
                    IccLibStatus status = NativeMethods.IccLibGetDefaultBootSettings(this.clockId, ref settings);
                    if (status == IccLibStatus.Success)
                    {
                        this.defaultSettingsDataAcquired = true;
                        this.defaultFrequency = (float)settings.Frequency / IccFrequencyConversionFactor;
                        this.defaultSscMode = settings.Mode;
                        this.defaultSscPercent = settings.SscPercent;
                    }
                    else
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " could not get clock settings: " + status);
                        string message = "Could not get default clock settings: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }
                }
            }
        }
        #endregion
    }
}
