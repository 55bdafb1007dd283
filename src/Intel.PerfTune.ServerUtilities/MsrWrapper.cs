namespace Intel.PerfTune.ServerUtilities
{
    using System;
    using System.Collections.Generic;
    using ChipsetAccessLib;
    using Instrumentation;
    using Instrumentation.Core;

    /// <summary>
    /// Wrapper for MSR access to include processor family specific MSRs.
    /// </summary>
    public class MsrWrapper : IMsrWrapper
    {
        #region Public Properties

        /// <summary>
        /// Gets the processor family.
        /// </summary>
        /// <value>The processor family.</value>
        public ProcessorFamily ProcessorFamily { get; private set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// Mapping collection.
        /// </summary>
        private readonly Dictionary<uint, MsrInfo> mapping = new Dictionary<uint, MsrInfo>();

        /// <summary>
        /// Chipset access control.
        /// </summary>
        private MsrControlClass msrComControl = new MsrControlClass();

        #endregion Private Fields

        #region Construction / Destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="MsrWrapper" /> class.
        /// </summary>
        public MsrWrapper()
        {
            Array data;

            this.ReadCpuInfo((uint)ProcessorInfoType.PROCESSOR_FAMILY_MODEL, out data);
            var val = (uint)data.GetValue(0);
            var family = ProcessorFamilyResolver.DetermineFamily(val);

            if (family == ProcessorFamily.Nehalem)
            {
                this.LoadNehalem();
            }

            if (family == ProcessorFamily.Sandybridge)
            {
                this.LoadSandybridge();
            }

            this.ProcessorFamily = family;
        }

        #endregion Construction / Destruction

        #region Public IMsrWrapper Methods

        /// <summary>
        /// Writes the MSR.
        /// </summary>
        /// <param name="msrId">The MSR id.</param>
        /// <param name="value">The value.</param>
        public void WriteMsr(uint msrId, ulong value)
        {
            if (!this.mapping.ContainsKey(msrId))
            {
                LoggerBase<Logger>.TraceError("Attempt to access invalid msr: " + msrId);
                return;
            }

            var msrInfo = this.mapping[msrId];
            this.msrComControl.MsrWriteRaw(msrInfo.Address, value);
        }

        /// <summary>
        /// Reads and modifies MSR
        /// </summary>
        /// <param name="msrId">MSR ID.</param>
        /// <param name="andMask">The logical AND mask.</param>
        /// <param name="orMask">The logical OR mask.</param>
        /// <returns>False if the MSR is not mapped.</returns>
        public bool ReadModifyWrite(uint msrId, ulong andMask, ulong orMask)
        {
            if (!this.mapping.ContainsKey(msrId))
            {
                LoggerBase<Logger>.TraceError("Attempt to access invalid msr: " + msrId);
                return false;
            }

            var msrInfo = this.mapping[msrId];
            uint lockbit = 0;
            if (msrInfo.IsControlRegister)
            {
                lockbit = 1;
            }

            this.msrComControl.MsrReadModifyWriteRaw(msrInfo.Address, andMask, orMask, lockbit);

            return true;
        }

        /// <summary>
        /// Reads and modifies MSR
        /// </summary>
        /// <param name="msrId">MSR ID.</param>
        /// <param name="andMask">The logical AND mask.</param>
        /// <param name="orMask">The logical OR mask.</param>
        /// <returns>False if the MSR is not mapped.</returns>
        public bool ReadModifyWrite(MsrAddressCodeEnum msrId, ulong andMask, ulong orMask)
        {
            return this.ReadModifyWrite((uint)msrId, andMask, orMask);
        }

        /// <summary>
        /// Reads the CPU info.
        /// </summary>
        /// <param name="infoType">Type of the info.</param>
        /// <param name="cpuInfoData">The CPU info data.</param>
        public void ReadCpuInfo(uint infoType, out Array cpuInfoData)
        {
            this.msrComControl.ReadCpuInfo(infoType, out cpuInfoData);
        }

        /// <summary>
        /// Reads MSR
        /// </summary>
        /// <param name="msrId">MSR ID</param>
        /// <param name="value">Value of MSR</param>
        /// <returns>True if found.</returns>
        public bool ReadMsr(uint msrId, out ulong value)
        {
            value = 0;

            LoggerBase<Logger>.Trace("Attempt to read msr: " + msrId);

            if (!this.mapping.ContainsKey(msrId))
            {
                LoggerBase<Logger>.TraceError("Attempt to access invalid msr: " + msrId);
                return false;
            }

            var msrInfo = this.mapping[msrId];

            this.msrComControl.MsrReadRaw(msrInfo.Address, out value);
            return true;
        }

        /// <summary>
        /// Reads MSR
        /// </summary>
        /// <param name="msrId">MSR ID</param>
        /// <param name="value">Value of MSR</param>
        /// <returns>True if found.</returns>
        public bool ReadMsr(MsrAddressCodeEnum msrId, out ulong value)
        {
            return this.ReadMsr((uint)msrId, out value);
        }

        #endregion Public IMsrWrapper Methods

        #region Private Methods

        /// <summary>
        /// Adds to map.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="address">The address.</param>
        /// <param name="isControlRegister">if set to <c>true</c> [is control register].</param>
        private void AddToMap(MsrAddressCodeEnum id, uint address, bool isControlRegister)
        {
            this.mapping.Add((uint)id, new MsrInfo { Address = address, IsControlRegister = isControlRegister });
        }

        /// <summary>
        /// Sets up the fields known to be implemented on all processor families.
        /// </summary>
        private void LoadCommon()
        {
            this.AddToMap(MsrAddressCodeEnum.TurboModeEnable, 0x1a0, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode1CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode2CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode3CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode4CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode5CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboMode6CoreRatioLimit, 0x1ad, true);
            this.AddToMap(MsrAddressCodeEnum.TurboModePowerCurrentMaxSetting, 0xce, true);
            this.AddToMap(MsrAddressCodeEnum.RatioLimitProgrammable, 0xce, true);
            this.AddToMap(MsrAddressCodeEnum.PerfGlobalControl, 0x38f, true);
            this.AddToMap(MsrAddressCodeEnum.FixedCtrControl, 0x38d, true);
            this.AddToMap(MsrAddressCodeEnum.FixedCtr1, 0x30A, true);
            this.AddToMap(MsrAddressCodeEnum.FixedCtr2, 0x30B, true);
            this.AddToMap(MsrAddressCodeEnum.MaxNonTurboRatio, 0xce, true);
            this.AddToMap(MsrAddressCodeEnum.IA32ThermStatus, 0x19c, true);
            this.AddToMap(MsrAddressCodeEnum.MicrocodeUpdateSig, 0x08b, false);
            this.AddToMap(MsrAddressCodeEnum.CoreThreadCount, 0x035, false);
            this.AddToMap(MsrAddressCodeEnum.IA32TemperatureTarget, 0x1a2, false);
        }

        /// <summary>
        /// Loads the Nehalem MSR's.
        /// </summary>
        private void LoadNehalem()
        {
            this.LoadCommon();
            this.AddToMap(MsrAddressCodeEnum.TurboModePowerMaxValue, 0x1ac, true);
            this.AddToMap(MsrAddressCodeEnum.TurboModeCurrentMaxValue, 0x1ac, true);
        }

        /// <summary>
        /// Loads the Sandy Bridge MSRs.
        /// </summary>
        private void LoadSandybridge()
        {
            this.LoadCommon();

            this.AddToMap(MsrAddressCodeEnum.TCCOffsetProgrammable, 0xce, true);
            this.AddToMap(MsrAddressCodeEnum.OverclockingBinsSupported, 0x194, false);
            this.AddToMap(MsrAddressCodeEnum.TCCOffset, 0x1a2, true);
            this.AddToMap(MsrAddressCodeEnum.IACoreCurrentLimitLock, 0x601, false);
            this.AddToMap(MsrAddressCodeEnum.IACoreCurrentLimit, 0x601, false);
            this.AddToMap(MsrAddressCodeEnum.GfxCoreCurrentLimitLock, 0x602, false);
            this.AddToMap(MsrAddressCodeEnum.GfxCoreCurrentLimit, 0x602, false);
            this.AddToMap(MsrAddressCodeEnum.PackageTimeUnit, 0x606, false);
            this.AddToMap(MsrAddressCodeEnum.PackageEnergyUnit, 0x606, false);
            this.AddToMap(MsrAddressCodeEnum.PackagePowerUnit, 0x606, false);
            this.AddToMap(MsrAddressCodeEnum.PkgTurboPowerLimitLock, 0x610, true);
            this.AddToMap(MsrAddressCodeEnum.PkgShortWinTdpLimit, 0x610, true);
            this.AddToMap(MsrAddressCodeEnum.PkgShortWinTdpEnable, 0x610, true);
            this.AddToMap(MsrAddressCodeEnum.PkgExtWinTdpTime, 0x610, false);
            this.AddToMap(MsrAddressCodeEnum.PkgExtWinTdpLimit, 0x610, true);
            this.AddToMap(MsrAddressCodeEnum.PkgExtWinTdpEnable, 0x610, true);
            this.AddToMap(MsrAddressCodeEnum.PkgTimeLimitMax, 0x614, true);
            this.AddToMap(MsrAddressCodeEnum.PkgPowerLimitMax, 0x614, false);
            this.AddToMap(MsrAddressCodeEnum.PkgPowerLimitMin, 0x614, false);
            this.AddToMap(MsrAddressCodeEnum.TurboPowerLimit, 0x610, false);
            this.AddToMap(MsrAddressCodeEnum.IACoreTurboPowerLimitLock, 0x638, true);
            this.AddToMap(MsrAddressCodeEnum.IACorePowerLimitTime, 0x638, true);
            this.AddToMap(MsrAddressCodeEnum.IACorePowerLimitEnable, 0x638, true);
            this.AddToMap(MsrAddressCodeEnum.IACoreTurboPowerLimitMax, 0x638, true);
            this.AddToMap(MsrAddressCodeEnum.IACoreEnergyCount, 0x639, false);
            this.AddToMap(MsrAddressCodeEnum.GfxCoreTurboPowerLimitLock, 0x640, true);
            this.AddToMap(MsrAddressCodeEnum.GfxCorePowerLimitTime, 0x640, true);
            this.AddToMap(MsrAddressCodeEnum.GfxCorePowerLimitEnable, 0x640, true);
            this.AddToMap(MsrAddressCodeEnum.GfxCoreTurboPowerLimitMax, 0x640, true);
            this.AddToMap(MsrAddressCodeEnum.GfxCoreEnergyCount, 0x641, false);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// MSR info helper class.
        /// </summary>
        private struct MsrInfo
        {
            /// <summary>
            /// Gets or sets the address.
            /// </summary>
            /// <value>The address.</value>
            public uint Address { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is control register.
            /// </summary>
            /// <value><c>true</c> if this instance is control register; otherwise, <c>false</c>.</value>
            public bool IsControlRegister { get; set; }
        }

        #endregion
    }
}
