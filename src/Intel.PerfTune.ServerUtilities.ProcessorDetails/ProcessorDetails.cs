/*
 * Reads processor identity and capability data from CPUID leaves and model-specific registers
 * through an IoC-resolved IMsrWrapper, and caches it in static fields. Most accessors first call
 * _InitializeProcessorDetails, which fills the cache once under a lock. The cache holds the
 * family/model signature, feature flags, turbo and TDP settings, brand string, core and thread
 * counts, thermal base and EIST state. Per-part decisions compare the signature masked with
 * 0xFFF3FF0 against fixed values the code labels with codenames. The public Determine and Read
 * methods can also be called directly with any signature.
 */
using System;
using System.Linq;
using System.Text;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;


namespace Intel.PerfTune.ServerUtilities.ProcessorDetails
{
    public static class ProcessorDetails
    {   
        /// <summary>
        /// Null until initialization, and stays null if the brand string could not be read.
        /// </summary>
        private static string processorBrandString = null;        
        /// <summary>
        /// Set only at the end of a completed initialization; while false, every accessor that
        /// checks it reruns the whole read sequence.
        /// </summary>
        private static bool processorDetailsInitialized = false;
        private static bool isTurboModeRatioReadable = false;
        private static bool isTurboModeRatioProgrammable = false;
        private static string processorCodename;
        /// <summary>
        /// Element 0 of the family/model CPUID leaf; stepping, model, family, type and extended
        /// fields are all sliced from it by the masks below.
        /// </summary>
        private static uint cachedCpuInfoValue = 0;
        private static bool isTurboModeSupported = false;
        /// <summary>
        /// Signature bit fields: stepping is bits 0-3, model 4-7, family 8-11, extended model 16-19
        /// and extended family 20-27, while the type mask selects bit 14 alone.
        /// </summary>
        private static readonly uint processorSteppingMask  = 0xF;        
        private static readonly uint processorModelMask     = 0xF0;
        private static readonly byte processorModelShift    = 4; 
        private static readonly uint processorFamilyMask    = 0xF00;
        private static readonly byte processorFamilyShift   = 8; 
        private static readonly uint processorTypeMask      = 0x4000;
        private static readonly byte processorTypeShift     = 12; 
        private static readonly uint processorExtModelMask  = 0xF0000;
        private static readonly byte processorExtModelShift = 16; 
        private static readonly uint processorExtFamilyMask = 0xFF00000;
        private static readonly byte processorExtFamilyShift= 20;

        /// <summary>
        /// Bloomfield signatures with a stepping below this value take the non-readable branch in
        /// DetermineTurboSettings.
        /// </summary>
        private static readonly uint nehalemProcessorC0Stepping = 4;
        /// <summary>
        /// Uncore-to-memory ratios used by GetMinimumUncoreMultiplier and
        /// GetMaximumMemoryMultiplier, one per supported part.
        /// </summary>
        private static readonly float bloomfieldUncoreMemoryRatio   = 2.0f;
        private static readonly float clarksfieldUncoreMemoryRatio   = 1.5f;
        private static readonly float gulftownUncoreMemoryRatio     = 1.5f;
        private static readonly float clarkdaleUncoreMemoryRatio     = 1.5f;
        /// <summary>
        /// Bit 38 of the TurboModeEnable MSR value, one of two independent signals that turbo is
        /// supported.
        /// </summary>
        private static readonly UInt64 nehalemTurboAvailabilityMsrMask = 0x4000000000;
        /// <summary>
        /// Bit 16 of the same TurboModeEnable MSR value, cached as the EIST enable state.
        /// </summary>
        private static readonly UInt64 eISTEnableMsrMask = 0x10000;
        private static bool isEISTEnabled = false;

        private static bool isDigitalThermalSensorSupported = false;

        /// <summary>
        /// Filled by CpuIdWrapper.SetProcessorFeatureFlags from the family/model leaf and expanded
        /// into text by the feature string properties.
        /// </summary>
        private static EcxProcessorFeatureFlags ecxProcessorFeatureFlags = (EcxProcessorFeatureFlags) 0;
        private static EdxProcessorFeatureFlags edxProcessorFeatureFlags = (EdxProcessorFeatureFlags) 0;
        private static ProcessorInstructionSets processorInstrFlags = (ProcessorInstructionSets) 0;

        private static byte processorLogicalProcsPerPackage = 0;
        private static UInt16 processorTotalThreads = 0;
        private static UInt16 processorTotalCores = 0;
        private static UInt32 processorMicrocodeUpdate = 0;

        /// <summary>
        /// Starts at int.MaxValue, but initialization overwrites it with the turbo result, which is
        /// 0 for unrecognized parts.
        /// </summary>
        private static int numOverclockingBinsSupported = int.MaxValue;

        /// <summary>
        /// Selects bits 16-23 of IA32TemperatureTarget.
        /// </summary>
        private static readonly UInt64 tCCActivationTemperatureMask = 0xFF0000;
        private static readonly byte tCCActivationTemperatureShift = 16;
        private static byte temperatureSensorBase = 0;

        private static readonly float nehalemMemoryVoltageLimit = 1.65f;

        /// <summary>
        /// Guards initialization; Monitor locks are reentrant, so the accessor calls made while
        /// logging inside the lock do not deadlock.
        /// </summary>
        private static readonly object TheLock = new object();
        

        /// <summary>
        /// Result of ReadBasicProcessorInfo; ProcessorCodeName stays null when the signature
        /// matches none of the listed parts.
        /// </summary>
        public struct ProcessorInfo
        {
            public UInt32 MicrocodeUpdate { get; set; }
            public UInt16 TotalCores { get; set; }
            public UInt16 TotalThreads { get; set; }
            public string ProcessorCodeName { get;  set; }
        }
        
        /// <summary>
        /// Result of DetermineTurboSettings; every field is false or zero for parts outside its
        /// five recognized signatures.
        /// </summary>
        public struct TurboSettings 
        {
            public bool IsTurboModeRatioReadable { get; set; }
            public bool IsTurboModeRatioProgrammable { get; set; }
            public bool IsTurboModeSupported { get; set; }
            public int NumOverclockingBinsSupported { get; set; }
        }
 
        /// <summary>
        /// Result of DetermineTdpSettings; populated only for the signature labeled Sandybridge,
        /// otherwise every field is zero or false.
        /// </summary>
        public struct TdpSettings
        {
            public decimal PowerUnitRatio { get; set; }
            public float PackagePowerMax { get; set; }
            public float PackagePowerMin { get; set; }
            public bool IsTdpProgrammable { get; set; }
            public bool IsTdpPackageLocked { get; set; }
            public bool IsTdpIACoreLocked { get; set; }
            public bool IsTdpGfxCoreLocked { get; set; }
            public decimal TimeUnitRatio { get; set; }
        }

        /// <summary>
        /// Set during initialization; reading it does not trigger initialization, so it holds the
        /// default struct until some other accessor has run.
        /// </summary>
        public static TdpSettings TdpSettingsInfo { get; private set; }

        /// <summary>
        /// Builds the 48-byte brand string from three CPUID leaves, four 32-bit values each, copied
        /// in order using BitConverter's native byte order. Returns null when the extended-function
        /// maximum is below the third leaf or when any read throws; the exception is logged as a
        /// warning instead of propagating.
        /// </summary>
        public static string ReadProcessorBrandString()
        {
            var msrWrapper = IoC.Resolve<IMsrWrapper>();
            Array cpuInfo;
            byte[] BrandStringBytes = new byte[48];
            byte[] TempStringBytes = new byte[4];
            UInt32 currentLocation = 0;
            UInt32 cpuInfoValue;
            var ProcessorInfoParameters = new System.Collections.Generic.List<ProcessorInfoType>();
            string ProcessorBrandString = null;

            ProcessorInfoParameters.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_ONE);
            ProcessorInfoParameters.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_TWO);
            ProcessorInfoParameters.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE);
            try
            {
                //  Query for the highest supported extended function to determine if we can get processor
                //  brand string
                msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_EXTENDED_FUNCTION_COUNT, out cpuInfo);
                // Element 0 of this leaf holds the highest supported extended leaf; the third
                // brand leaf must not exceed it.
                cpuInfoValue = (UInt32)cpuInfo.GetValue(0);
                if (cpuInfoValue >= (UInt32)ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE)
                {
                    foreach (ProcessorInfoType currentParameter in ProcessorInfoParameters)
                    {
                        msrWrapper.ReadCpuInfo((UInt32)currentParameter, out cpuInfo);
                        for (int i = 0; i < 4; i++)
                        {
                            cpuInfoValue = (UInt32)cpuInfo.GetValue(i);
                            TempStringBytes = BitConverter.GetBytes(cpuInfoValue);
                            // currentLocation advances 4 per value, reaching 16, 32 and 48 after
                            // each leaf, exactly filling the buffer.
                            TempStringBytes.CopyTo(BrandStringBytes, currentLocation);
                            currentLocation += 4;
                        }
                    }
                    // Decodes only the first 47 bytes, dropping the final byte of the buffer.
                    ProcessorBrandString = Encoding.UTF8.GetString(BrandStringBytes, 0, BrandStringBytes.Length - 1);
                }
                else
                {
                    Logger.Trace(string.Format("The current processor does not support retrieval of the Processor Brand string."));
                }
            }
            catch (Exception ex)
            {
                Logger.TraceWarn(string.Format("Error retrieving the processor brand string: {0}", ex));
            }
            return ProcessorBrandString;
        }

        /// <summary>
        /// Reads microcode revision and core/thread counts from MSRs and maps the signature to a
        /// codename. It also writes the microcode value to the static cache as a side effect, while
        /// the other fields are only returned.
        /// </summary>
        public static ProcessorInfo ReadBasicProcessorInfo(UInt32 cpuInfoValue)
        {
            ProcessorInfo processorInfo = new ProcessorInfo();
            var msrWrapper = IoC.Resolve<IMsrWrapper>();
            UInt64 msrValue = 0;

            msrWrapper.ReadMsr(MsrAddressCodeEnum.MicrocodeUpdateSig, out msrValue);
            // The microcode revision is the upper 32 bits of the MSR value.
            processorMicrocodeUpdate = (UInt32)((msrValue >> 32) & 0xFFFFFFFF);
            processorInfo.MicrocodeUpdate = processorMicrocodeUpdate;
            Logger.Trace("Microcode Patch ID = 0x{0:x} ({0})", processorMicrocodeUpdate);

            msrWrapper.ReadMsr(MsrAddressCodeEnum.CoreThreadCount, out msrValue);
            // Core count is bits 16-31 and thread count bits 0-15; e.g. 0x00040008 gives 4 cores
            // and 8 threads.
            processorInfo.TotalCores = (UInt16)((msrValue >> 16) & 0xFFFF);
            processorInfo.TotalThreads = (UInt16)(msrValue & 0xFFFF);
            // Threads per core is logged as 0 when the core count reads zero, avoiding division by
            // zero.
            Logger.Trace(@"Total Cores = {0}, Total Threads = {1}, Threads/Core = {2}",
                         processorInfo.TotalCores, processorInfo.TotalThreads,
                         (processorInfo.TotalCores != 0
                              ? (processorInfo.TotalThreads/processorInfo.TotalCores)
                              : 0));

            // Masking with 0xFFF3FF0 clears the stepping nibble and bits 14-15, so e.g. 0x106A5
            // and 0x106A2 both match 0x106A0.
            switch (cpuInfoValue & 0xFFF3FF0)
            {
                case 0x106A0:
                    processorInfo.ProcessorCodeName = "Bloomfield"; break;
                case 0x106E0:
                    processorInfo.ProcessorCodeName = "Clarksfield"; break;
                case 0x206C0:
                    processorInfo.ProcessorCodeName = "Gulftown"; break;
                case 0x20650:
                    processorInfo.ProcessorCodeName = "Clarkdale"; break;
                case 0x206A0:
                    processorInfo.ProcessorCodeName = "Sandybridge"; break;
            };
            return processorInfo;
        }

        /// <summary>
        /// Reads power limits and lock bits only for the 0x206A0 signature; any other signature
        /// gets the default struct.
        /// </summary>
        public static TdpSettings DetermineTdpSettings(UInt32 cpuInfoValue)
        {
            var msrWrapper = IoC.Resolve<IMsrWrapper>();
            TdpSettings tdpSettings = new TdpSettings();

            if((cpuInfoValue & 0xFFF3FF0) == 0x206A0)
            {
                UInt64 msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.PackagePowerUnit, out msrValue);
                var powerUnit = ProcessorDataCompare.GetCurrentValue(msrValue, ProcessorDataType.PROCESSOR_PACKAGE_POWER_UNIT, ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_PACKAGE_POWER_UNIT));
                // powerUnit is an exponent and the ratio is 1/2^powerUnit, e.g. a field of 3 gives
                // 1/8 = 0.125; Math.Pow is always positive here, so the inversion always runs.
                var scaleFactor = Math.Pow(2, powerUnit);
                if (scaleFactor > 0)
                    scaleFactor = 1 / scaleFactor;
                tdpSettings.PowerUnitRatio = (decimal)scaleFactor;
                tdpSettings.TimeUnitRatio = 1;
                
                msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.PkgPowerLimitMax, out msrValue);
                // Maximum and minimum package power both come from this single PkgPowerLimitMax
                // read, in raw register units.
                tdpSettings.PackagePowerMax = ProcessorDataCompare.GetCurrentValue(msrValue, ProcessorDataType.PROCESSOR_PACKAGE_MAX_POWER, ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_PACKAGE_MAX_POWER));
                if(tdpSettings.PackagePowerMax == 0) //Something is wrong with the MSR read
                {
                    // Dividing by the unit ratio keeps the fallback in raw units, e.g. with a
                    // ratio of 0.125 the stored maximum is 6400.
                    tdpSettings.PackagePowerMax = (float) (0x320/tdpSettings.PowerUnitRatio);   //Defaulting to 800W
                }
                tdpSettings.PackagePowerMin = ProcessorDataCompare.GetCurrentValue(msrValue, ProcessorDataType.PROCESSOR_PACKAGE_MIN_POWER, ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_PACKAGE_MIN_POWER));
                
                msrWrapper.ReadMsr(MsrAddressCodeEnum.PkgTurboPowerLimitLock, out msrValue);
                // The package lock bit comes from PkgTurboPowerLimitLock, a separate register from
                // the power limits above.
                tdpSettings.IsTdpPackageLocked = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_PACKAGE_LOCK, msrValue);

                msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.GfxCoreCurrentLimitLock, out msrValue);
                // A zero read of the graphics-core lock register is treated as locked rather than
                // evaluated.
                if(msrValue != 0)
                    tdpSettings.IsTdpGfxCoreLocked = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_GFXCORE_LOCKED, msrValue);
                else
                    tdpSettings.IsTdpGfxCoreLocked = true;

                msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.IACoreCurrentLimitLock, out msrValue);
                // Same rule for the IA core register: a zero read means locked.
                if (msrValue != 0)
                    tdpSettings.IsTdpIACoreLocked = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_IACORE_LOCKED, msrValue);
                else
                    tdpSettings.IsTdpIACoreLocked = true;

                msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.RatioLimitProgrammable, out msrValue);
                // Reads the same RatioLimitProgrammable MSR that DetermineTurboSettings uses,
                // through a different bit type.
                tdpSettings.IsTdpProgrammable = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_TDP_PROGRAMMABLE_BIT, msrValue);
            }
            return tdpSettings;
        }

        /// <summary>
        /// Derives turbo capability for five recognized signatures; any other signature gets
        /// all-false settings with zero overclocking bins.
        /// </summary>
        public static TurboSettings DetermineTurboSettings(UInt32 cpuInfoValue)
        {
            var msrWrapper = IoC.Resolve<IMsrWrapper>();
            TurboSettings turboSettings = new TurboSettings();
            //Query turbo mode attributes
            if (((cpuInfoValue & 0xFFF3FF0) == 0x106A0) ||
                ((cpuInfoValue & 0xFFF3FF0) == 0x106E0) ||
                ((cpuInfoValue & 0xFFF3FF0) == 0x206C0) ||
                ((cpuInfoValue & 0xFFF3FF0) == 0x20650) ||
                ((cpuInfoValue & 0xFFF3FF0) == 0x206A0))
            {
                UInt64 msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.RatioLimitProgrammable, out msrValue);
                // Programmable ratios imply readable ones; otherwise readability depends on the
                // signature and stepping tested below.
                turboSettings.IsTurboModeRatioProgrammable = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_RATIO_LIMIT_PROGRAMMABLE, msrValue);

                if (turboSettings.IsTurboModeRatioProgrammable)
                    turboSettings.IsTurboModeRatioReadable = true;
                //Bloomfield parts before the C0 stepping do not have readable turbo mode ratios
                else if (((cpuInfoValue & 0xFFF3FF0) == 0x106A0) && ((cpuInfoValue & processorSteppingMask) < nehalemProcessorC0Stepping))
                {
                    isTurboModeRatioReadable = false;
                }
                else if (((cpuInfoValue & 0xFFF3FF0) == 0x206E0) ||
                         ((cpuInfoValue & 0xFFF3FF0) == 0x206F0))
                {
                    turboSettings.IsTurboModeRatioReadable = false;
                }
                else
                {
                    turboSettings.IsTurboModeRatioReadable = true;
                }

                Array cpuInfo;
                // CPUID capability bit from element 0 of the turbo leaf, combined below with the
                // MSR bit.
                msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_TURBO_AVAILABLE, out cpuInfo);
                UInt32 cpuInfoEax = (UInt32)cpuInfo.GetValue(0);
                bool isModeSupported = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_TURBO_MODE_AVAILABLE, cpuInfoEax);

                msrValue = 0;
                msrWrapper.ReadMsr(MsrAddressCodeEnum.TurboModeEnable, out msrValue);

                bool turboBitActive = false;
                // Turbo counts as supported when either the CPUID bit or bit 38 of this MSR is
                // set, and as unsupported only when both are clear.
                if ((msrValue & nehalemTurboAvailabilityMsrMask) != 0)
                {
                    turboBitActive = true;
                }

                //If neither the MSR or capability bit specify that turbo is supported
                //then we know it's not supported
                if (!isModeSupported && !turboBitActive)
                    turboSettings.IsTurboModeSupported = false;
                else if (!isModeSupported)
                    turboSettings.IsTurboModeSupported = true;
                else
                    turboSettings.IsTurboModeSupported = true;

                //It is known that an unlocked BFL part will have 7xISC overclocking "bins"
                //a locked BFL part has 0 overlocking "bins"
                turboSettings.NumOverclockingBinsSupported = 0x7FFF;

                // The 0x7FFF default is kept unless ratios are programmable and the full
                // signature, stepping included, is at least 0x206A3; e.g. 0x206A2 keeps the
                // default even when programmable.
                if (turboSettings.IsTurboModeRatioProgrammable && (cpuInfoValue >= 0x206A3))
                {
                    msrValue = 0;
                    msrWrapper.ReadMsr(MsrAddressCodeEnum.OverclockingBinsSupported, out msrValue);
                    // Bin count taken from the OverclockingBinsSupported MSR field.
                    int overClockingBinsAllowed =
                        (int)
                        ProcessorDataCompare.GetCurrentValue(msrValue,
                                                             ProcessorDataType.PROCESSOR_OVERCLOCKING_BINS,
                                                             ProcessorDataCompare.GetAndMaskForDataType(
                                                                 ProcessorDataType.PROCESSOR_OVERCLOCKING_BINS));

                    Logger.Trace(
                        overClockingBinsAllowed + " : Bins allowed for overclocking");
                    if (overClockingBinsAllowed == 0)
                    {
                        Logger.TraceError(@"0 overclocking bins found for an unlocked part");
                    }

                    // A field of 7 maps to 0x7FFF and 1 to 6 are used as-is; 0 or anything above 7
                    // leaves the 0x7FFF default, and 0 is also logged as an error.
                    if (overClockingBinsAllowed == 7)
                    {
                        turboSettings.NumOverclockingBinsSupported = 0x7FFF;
                    }
                    if (overClockingBinsAllowed > 0 && overClockingBinsAllowed < 7)
                    {
                        turboSettings.NumOverclockingBinsSupported = overClockingBinsAllowed;
                    }
                }
            }
            return turboSettings;
        }

        /// <summary>
        /// Fills every cached field once; the flag is tested and set inside the lock, so concurrent
        /// first callers run one read sequence. If any MSR or CPUID read throws, the exception
        /// propagates, the flag stays false, and the next accessor call starts over.
        /// </summary>
        private static void _InitializeProcessorDetails()
        {
            lock (TheLock)
            {
                if (processorDetailsInitialized == false)
                {
                    var msrWrapper = IoC.Resolve<IMsrWrapper>();
                    UInt32 currentValue = 0;

                    Array cpuInfo;
                    Logger.Trace("Getting CPU Info in processor detail initialization");
                    msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_FAMILY_MODEL, out cpuInfo);
                    // currentValue is 0, so this caches element 0, the signature every mask and
                    // codename check uses.
                    cachedCpuInfoValue = (UInt32)cpuInfo.GetValue((long)currentValue);

                    // Feature flags and logical processor count come from the same leaf's value
                    // array.
                    CpuIdWrapper.SetProcessorFeatureFlags(cpuInfo, out processorInstrFlags,
                                                          out ecxProcessorFeatureFlags, out edxProcessorFeatureFlags,
                                                          out processorLogicalProcsPerPackage);

                    // Turbo and TDP decisions both take the cached signature, so they must follow
                    // the read above.
                    var turboSettings = DetermineTurboSettings(cachedCpuInfoValue);
                    TdpSettingsInfo = DetermineTdpSettings(cachedCpuInfoValue);

                    isTurboModeRatioProgrammable = turboSettings.IsTurboModeRatioProgrammable;
                    isTurboModeRatioReadable = turboSettings.IsTurboModeRatioReadable;
                    isTurboModeSupported = turboSettings.IsTurboModeSupported;
                    numOverclockingBinsSupported = turboSettings.NumOverclockingBinsSupported;

                    // Null when unsupported or on error; that null is cached and not retried.
                    processorBrandString = ReadProcessorBrandString();
               
                    msrWrapper.ReadCpuInfo((UInt32)ProcessorInfoType.PROCESSOR_DIGITAL_THERMAL_SENSOR_AVAILABLE, out cpuInfo);
                    UInt32 cpuInfoEax = (UInt32)cpuInfo.GetValue(0);
                    // Decides whether ClearThrottledBits and ReadThrottledBits access the thermal
                    // status MSR at all.
                    isDigitalThermalSensorSupported = ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_DIGITAL_THERMAL_SENSOR_AVAILABLE_BIT, cpuInfoEax);

                    // This call also writes processorMicrocodeUpdate itself; the assignment below
                    // stores the same value again.
                    ProcessorInfo processorInfo = ReadBasicProcessorInfo(cachedCpuInfoValue);
                    processorCodename = processorInfo.ProcessorCodeName;
                    processorMicrocodeUpdate = processorInfo.MicrocodeUpdate;
                    processorTotalCores = processorInfo.TotalCores;
                    processorTotalThreads = processorInfo.TotalThreads;

                    UInt64 msrValue = 0;

                    msrWrapper.ReadMsr(MsrAddressCodeEnum.IA32TemperatureTarget, out msrValue);
                    // E.g. a register value of 0x00640000 gives a base of 0x64.
                    temperatureSensorBase =
                        (byte)((msrValue & tCCActivationTemperatureMask) >> tCCActivationTemperatureShift);  
                
                    msrWrapper.ReadMsr(MsrAddressCodeEnum.TurboModeEnable, out msrValue);
                    // Bit 16 must be set for EIST to be reported enabled.
                    isEISTEnabled = (msrValue & eISTEnableMsrMask) == eISTEnableMsrMask;

                    // done before using the accessors, since the accessors now reference "cachedCpuInfoValue"
                    processorDetailsInitialized = true;


                    // These accessors re-enter initialization; the flag set just above makes them
                    // return the cached values.
                    Logger.Trace("Family {0} Model {1} Stepping {2}, Type {3}, Ext.Model {4}, Ext.Family {5}", Family, Model, Stepping, Type, ExtModel, ExtFamily);
                    Logger.Trace("(Raw Family = {0}, Raw Model = {1})", RawFamily, RawModel);
                }
            }
        }

        /// <summary>
        /// Null when the signature matched none of the labels in ReadBasicProcessorInfo.
        /// </summary>
        public static string Codename
        {
            get
            {
                _InitializeProcessorDetails();
                return processorCodename;
            }
        }

        public static string GetProcessorBrandString()
        {
            _InitializeProcessorDetails();
            return processorBrandString;
        }

        public static byte Stepping
        {
            get
            {
                _InitializeProcessorDetails();
                // Low nibble of the signature, e.g. 5 for 0x106A5.
                return (byte)((cachedCpuInfoValue & processorSteppingMask));
            }
        }

        private static byte RawModel
        {
            get
            {
                _InitializeProcessorDetails();
                return (byte)((cachedCpuInfoValue & processorModelMask) >> processorModelShift);
            }
        }

        /// <summary>
        /// Returns only the base model nibble; ExtModel is exposed separately and not combined
        /// here.
        /// </summary>
        public static byte Model
        {
            get
            {
                return RawModel;
            }
        }

        private static byte RawFamily
        {
            get
            {
                _InitializeProcessorDetails();
                return (byte)((cachedCpuInfoValue & processorFamilyMask) >> processorFamilyShift);
            }
        }

        /// <summary>
        /// Sum of extended and base family, truncated to a byte; e.g. 0x106A5 gives 0 + 6 = 6.
        /// </summary>
        public static byte Family
        {
            get
            {
                return (byte)(ExtFamily + RawFamily);
            }
        }

        /// <summary>
        /// The mask keeps bit 14 only, so shifting right by 12 yields 0 or 4.
        /// </summary>
        public static byte Type
        {
            get
            {
                _InitializeProcessorDetails();
                return (byte)((cachedCpuInfoValue & processorTypeMask) >> processorTypeShift);
            }
        }
    
        /// <summary>
        /// Bits 16-19 of the signature, e.g. 1 for 0x106A5.
        /// </summary>
        public static byte ExtModel
        {
            get
            {
                _InitializeProcessorDetails();
                return (byte)((cachedCpuInfoValue & processorExtModelMask) >> processorExtModelShift);
            }
        }

        /// <summary>
        /// Bits 20-27 of the signature, giving 0 to 255.
        /// </summary>
        public static byte ExtFamily
        {
            get
            {
                _InitializeProcessorDetails();
                return (byte)((cachedCpuInfoValue & processorExtFamilyMask) >> processorExtFamilyShift);
            }
        }
        /// <summary>
        /// Lists every enum member whose bits are all present in the cached ECX flags, in
        /// Enum.GetValues order, joined by ", "; a member with value 0 always matches.
        /// </summary>
        public static string EcxProcessorFeatures
        {
            get
            {
                _InitializeProcessorDetails();
                StringBuilder processorFeatures = new StringBuilder();

                foreach(EcxProcessorFeatureFlags cpuInstrSet in Enum.GetValues(typeof(EcxProcessorFeatureFlags)))
                {
                    if((ecxProcessorFeatureFlags & cpuInstrSet) == cpuInstrSet)
                    {
                        processorFeatures.Append(", " + cpuInstrSet.ToString());
                    }
                }
                processorFeatures.Remove(0, 2);     //Removing 1st 2 characters - the ", "
                return processorFeatures.ToString();
            }
        }

        /// <summary>
        /// Same walk over the cached EDX flags, spelling PSE36 as PSE-36.
        /// </summary>
        public static string EdxProcessorFeatures
        {
            get
            {
                _InitializeProcessorDetails();
                StringBuilder processorFeatures = new StringBuilder();

                foreach (EdxProcessorFeatureFlags cpuInstrSet in Enum.GetValues(typeof(EdxProcessorFeatureFlags)))
                {
                    if ((edxProcessorFeatureFlags & cpuInstrSet) == cpuInstrSet)
                    {
                        switch(cpuInstrSet)
                        {
                            case EdxProcessorFeatureFlags.PSE36:
                                processorFeatures.Append(", PSE-36");
                                break;
                            default:
                                processorFeatures.Append(", " + cpuInstrSet.ToString());
                                break;
                        }
                    }
                }
                return processorFeatures.ToString();
            }
        }

        /// <summary>
        /// Same walk over the instruction-set flags, rewriting SSE4_1 and SSE4_2 with dotted names.
        /// </summary>
        public static string ProcessorInstructions
        {
            get
            {
                _InitializeProcessorDetails();
                StringBuilder processorFeatures = new StringBuilder();

                foreach (ProcessorInstructionSets cpuInstrSet in Enum.GetValues(typeof (ProcessorInstructionSets)))
                {
                    if ((processorInstrFlags & cpuInstrSet) == cpuInstrSet)
                    {
                        switch (cpuInstrSet)
                        {
                            case ProcessorInstructionSets.SSE4_1:
                                processorFeatures.Append(", SSE4.1");
                                break;
                            case ProcessorInstructionSets.SSE4_2:
                                processorFeatures.Append(", SSE4.2");
                                break;
                            default:
                                processorFeatures.Append(", " + cpuInstrSet.ToString());
                                break;
                        }
                    }
                }
                processorFeatures.Remove(0, 2);         //Removing 1st 2 characters - the ", "
                return processorFeatures.ToString();
            }
        }

        /// <summary>
        /// Logical processor count per package as set by SetProcessorFeatureFlags from the
        /// family/model leaf.
        /// </summary>
        public static byte LogicalProcessorsPerPackage
        {
            get
            {
                _InitializeProcessorDetails();
                return processorLogicalProcsPerPackage;
            }
        }

        /// <summary>
        /// Integer division of thread count by core count, 0 when cores read zero; e.g. 8 threads
        /// over 4 cores gives 2, and 6 over 4 gives 1.
        /// </summary>
        public static UInt16 ThreadsPerCore
        {
            get
            {
                UInt16 cores = CoreCount;
                
                if (cores > 0)
                    return (UInt16) (ThreadCount / cores);
                                        
                return 0;                
            }
        }

        public static UInt16 CoreCount
        {
            get 
            { 
                _InitializeProcessorDetails();
                return processorTotalCores;
            }
        }

        public static UInt16 ThreadCount
        {
            get 
            { 
                _InitializeProcessorDetails();
                return processorTotalThreads;
            }
        }
        

        /// <summary>
        /// Upper 32 bits of MicrocodeUpdateSig as read during initialization; not refreshed later.
        /// </summary>
        public static UInt32 MicrocodeUpdate
        {
            get 
            {
                _InitializeProcessorDetails();
                return processorMicrocodeUpdate;
            }
        }

        /// <summary>
        /// Bits 16-23 of IA32TemperatureTarget, read once during initialization.
        /// </summary>
        public static byte TemperatureSensorBase
        {
            get 
                { 
                _InitializeProcessorDetails();
                return temperatureSensorBase;
            }
        }

        /// <summary>
        /// Constant 1.65 for any processor; initialization runs only as a side effect.
        /// </summary>
        public static float MemoryVoltageLimit
        {
            get
            {
                _InitializeProcessorDetails();
                return nehalemMemoryVoltageLimit;
            }
        }
        
        /// <summary>
        /// Scales the memory multiplier by the per-part ratio, e.g. 8 gives 16 on 0x106A0 and 12 on
        /// the three parts using 1.5; any other signature, including 0x206A0, throws.
        /// </summary>
        public static float GetMinimumUncoreMultiplier(float MemoryMultiplier)
        {
            _InitializeProcessorDetails();
            if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x106A0) 
            {
                return bloomfieldUncoreMemoryRatio * MemoryMultiplier;
            }
            else if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x106E0) 
            {
                return clarksfieldUncoreMemoryRatio * MemoryMultiplier;
            }
            else if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x206C0) 
            {
                return gulftownUncoreMemoryRatio * MemoryMultiplier;
            }
            else if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x20650) 
            {
                return clarkdaleUncoreMemoryRatio * MemoryMultiplier;
            }
            else
            {
                throw new Exception("GetMinimumUncoreMultiplier method is not supported on non-Nehalem processors");
            }
        }      

        /// <summary>
        /// Inverse of GetMinimumUncoreMultiplier: divides by the same ratio, e.g. 16 gives 8 on
        /// 0x106A0; unrecognized signatures throw.
        /// </summary>
        public static float GetMaximumMemoryMultiplier(float UncoreMultiplier)
        {
            _InitializeProcessorDetails();
            if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x106A0) 
            {
                return UncoreMultiplier / bloomfieldUncoreMemoryRatio;
            }
            if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x106E0) 
            {
                return UncoreMultiplier / clarksfieldUncoreMemoryRatio;
            }
            else if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x206C0) 
            {
                return UncoreMultiplier / gulftownUncoreMemoryRatio;
            }
            else if ((cachedCpuInfoValue & 0xFFF3FF0) == 0x20650) 
            {
                return UncoreMultiplier / clarkdaleUncoreMemoryRatio;
            }
            else
            {
                throw new Exception("GetMaximumMemoryMultiplier method is not supported on non-Nehalem processors");
            }
        } 
        
        /// <summary>
        /// Cached CPUID-or-MSR result from DetermineTurboSettings; false for parts outside its five
        /// signatures.
        /// </summary>
        public static bool IsTurboModeSupported()
        {
            Logger.Trace("IsTurboModeSupported called");
            _InitializeProcessorDetails();
            return isTurboModeSupported;
        }

        /// <summary>
        /// True when ratios are programmable or the part is a recognized one other than a
        /// Bloomfield stepping below 4; false for unrecognized parts.
        /// </summary>
        public static bool IsTurboModeRatioReadable()
        {
            _InitializeProcessorDetails();
            return isTurboModeRatioReadable;
        }

        /// <summary>
        /// Taken from the RatioLimitProgrammable MSR bit; false for parts outside the five
        /// signatures, whose MSR is not read.
        /// </summary>
        public static bool IsTurboModeRatioProgrammable()
        {
            _InitializeProcessorDetails();
            return isTurboModeRatioProgrammable;
        }

        /// <summary>
        /// 0x7FFF when no lower bin limit was read, 1 to 6 when one was, and 0 for unrecognized
        /// parts.
        /// </summary>
        public static int NumOverclockingBinsSupported()
        {
            _InitializeProcessorDetails();
            return numOverclockingBinsSupported;
        }
        public static bool IsDigitalThermalSensorSupported()
        {
            _InitializeProcessorDetails();
            return isDigitalThermalSensorSupported;
        }

        /// <summary>
        /// Passes the thermal-status and external PROCHOT log-bit masks, OR-ed together, as the
        /// and-mask with a zero or-mask to ReadModifyWrite on IA32ThermStatus; does nothing without
        /// digital thermal sensor support.
        /// </summary>
        public static void ClearThrottledBits()
        {
            _InitializeProcessorDetails();
            if (IsDigitalThermalSensorSupported())
            {
                var msrWrapper = IoC.Resolve<IMsrWrapper>();

                UInt64 resetAndMask = ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_THERMAL_STATUS_LOG_BIT);
                resetAndMask |= ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_EXTERNAL_PROCHOT_LOG_BIT);

                UInt64 resetOrMask = 0;

                msrWrapper.ReadModifyWrite(MsrAddressCodeEnum.IA32ThermStatus, resetAndMask, resetOrMask);
            }
        }

        /// <summary>
        /// True when either the thermal status bit or the external status bit is set in
        /// IA32ThermStatus; false without digital thermal sensor support, in which case no MSR is
        /// read.
        /// </summary>
        public static bool ReadThrottledBits()
        {
            _InitializeProcessorDetails();
            UInt64 msrValue = 0;
            bool isThrottled = false;

            if (IsDigitalThermalSensorSupported())
            {
                var msrWrapper = IoC.Resolve<IMsrWrapper>();
                msrWrapper.ReadMsr(MsrAddressCodeEnum.IA32ThermStatus, out msrValue);
                isThrottled = isThrottled | ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_THERMAL_STATUS_BIT, msrValue);
                isThrottled = isThrottled | ProcessorDataCompare.Compare(ProcessorDataType.PROCESSOR_EXTERNAL_STATUS_BIT, msrValue);
            }
            return isThrottled;
        }

        /// <summary>
        /// True only for the 0x20650 signature without programmable turbo ratios.
        /// </summary>
        public static bool IsNonUnlockedClarkdale()
        {
            _InitializeProcessorDetails();
            if (((cachedCpuInfoValue & 0xFFF3FF0) == 0x20650) &&
                (isTurboModeRatioProgrammable == false))
                return true;
            return false;
        }

        /// <summary>
        /// True only for the 0x106E0 signature without programmable turbo ratios.
        /// </summary>
        public static bool IsNonUnlockedClarksfield()
        {
            _InitializeProcessorDetails();
            if (((cachedCpuInfoValue & 0xFFF3FF0) == 0x106E0) &&
                (isTurboModeRatioProgrammable == false))
                return true;
            return false;
        }

        /// <summary>
        /// Cached bit 16 of the TurboModeEnable MSR, read once during initialization.
        /// </summary>
        public static bool IsEISTEnabled()
        {
            _InitializeProcessorDetails();
            return isEISTEnabled;
        }
    }
}
