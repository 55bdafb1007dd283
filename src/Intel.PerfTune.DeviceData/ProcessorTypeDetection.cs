/*
 * Builds the selectable settings for processor-tuning items stored in model-specific registers.
 * Each item ID is linked to a register, a writability flag and a value range, and each offered
 * value is stored with the AND/OR masks that select it. The public InitializeProcessorData
 * overloads choose the register and the gating conditions for each item, then hand off to private
 * _InitializeProcessorMode helpers that fill an MsrItemData. Read-only float items get one entry
 * matching the current register value, writable float items get every value in range, and bool
 * items get a true entry and a false entry. InitializeRealTimeTurbo separately builds a ratio list
 * from 1 to 254.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData
{
#pragma warning disable 1591
	public class ProcessorTypeDetection
	{
		public ProcessorTypeDetection()
		{
			try
			{
				// The resolved wrapper is discarded; the call only checks that an IMsrWrapper can
				// be resolved. Any failure is rethrown as VirtualDeviceException, so construction
				// fails before any item is built.
				IoC.Resolve<IMsrWrapper>();
			}
			catch (Exception ex)
			{
				throw new VirtualDeviceException("Processor Device Detection Failure", ex);
			}
		}

		public IItemData<float> InitializeRealTimeTurbo(ItemId itemId)
		{
			// Stays null when real-time turbo is disabled, so callers must handle a null return.
			RealTimeTurboItemData realTimeTurboItemData = null;

			if (RealTimeTurboAbstractionConstants.RealTimeTurboEnabled)
			{
				Logger.Trace("Real-time turbo ratio override has been detected as availalbe; control will be generated");
				Contract.Assert(itemId == ItemId.PerfTuneRealTimeTurboStatus, "Unexpected item id provided");
				realTimeTurboItemData = new RealTimeTurboItemData(itemId);

				// Loads settings 1 through 254, each paired with the same number as a float; for
				// example, index 36 gives setting 36u with value 36.0f. The value 255 is not
				// offered.
				for (int index = 1; index < 255; index++)
				{
					realTimeTurboItemData.LoadNewSettingValuePair((uint)index, (float)index);
				}
			}
			else
			{
				Logger.Trace("Real-time Turbo Ratio Override is disabled; control will not be generated");
			}

			return realTimeTurboItemData;
		}

		// Memory values are set to TDP
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		public void InitializeProcessorData(ItemId itemId, out MsrItemData<float> itemData)
		{
			MsrItemData<float> processorItemData = null;

			// Unknown item IDs throw DeviceNotPresentException. A known ID whose gate fails leaves
			// itemData null instead.
			switch (itemId)
			{
				case ItemId.ProcessorMode1MaxRatio:
					// Ratio item N is offered only if the turbo ratio is readable and the core
					// count is at least N. On a 4-core processor, Mode1 to Mode4 are built and
					// Mode5 and Mode6 come back null. A conversion ratio of 1 keeps the raw values
					// unchanged.
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 1)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio1,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				case ItemId.ProcessorMode2MaxRatio:
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 2)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio2,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_2_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				case ItemId.ProcessorMode3MaxRatio:
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 3)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio3,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_3_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				case ItemId.ProcessorMode4MaxRatio:
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 4)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio4,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_4_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				case ItemId.ProcessorMode5MaxRatio:
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 5)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio5,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_5_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				case ItemId.ProcessorMode6MaxRatio:
					if (ProcessorDetails.IsTurboModeRatioReadable() && ProcessorDetails.CoreCount >= 6)
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.ProcessorModeMaxRatio6,
									 MsrAddressCodeEnum.TURBO_RATIO_LIMIT_6_MSR, false, 0, 0, 1, out processorItemData);
					}
					break;
				// These preference items have no core-count gate, and their writability uses the
				// same turbo-ratio programmable check as the ratio items.
				case ItemId.PreferredEnhancedProcessorMode:
					_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.PreferredEnhancedProcessorMode,
								 MsrAddressCodeEnum.HWP_REQUEST_MSR, false, 0, 0, 1, out processorItemData);
					break;
				case ItemId.PreferredProcessorPerformance:
					_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeRatioProgrammable(), ProcessorDataType.PreferredProcessorPerformance,
							 MsrAddressCodeEnum.HWP_REQUEST_PERFORMANCE_MSR, false, 0, 0, 1, out processorItemData);
					break;
				// Passed as never writable, so only the entry matching the current register value
				// is listed.
				case ItemId.ProcessorModeRangePreference:
					_InitializeProcessorMode(itemId, false, ProcessorDataType.ProcessorModeRangePreference,
								 MsrAddressCodeEnum.HWP_CAPABILITIES_MSR, false, 0, 0, 1, out processorItemData);
					break;
				// Power limits are filtered against PackagePowerMin and PackagePowerMax using the
				// raw setting value, before it is scaled by PowerUnitRatio. They are writable only
				// when TDP is programmable and the package is not locked.
				case ItemId.PkgTDPPowerLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked,
							 ProcessorDataType.PkgPowerLimit, MsrAddressCodeEnum.MSR_PACKAGE_POWER_LIMIT, true, ProcessorDetails.TdpSettingsInfo.PackagePowerMin,
							 ProcessorDetails.TdpSettingsInfo.PackagePowerMax, (float)ProcessorDetails.TdpSettingsInfo.PowerUnitRatio, out processorItemData);
					break;
				case ItemId.DramDomainPowerLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked,
							 ProcessorDataType.DramDomainPowerLimit, MsrAddressCodeEnum.MSR_DRAM_POWER_LIMIT, true, ProcessorDetails.TdpSettingsInfo.PackagePowerMin,
							 ProcessorDetails.TdpSettingsInfo.PackagePowerMax, (float)ProcessorDetails.TdpSettingsInfo.PowerUnitRatio, out processorItemData);
					break;
				// Graphics and core-voltage limits use the same package min/max range, but each is
				// gated by its own domain lock flag instead of the package lock.
				case ItemId.GfxSubsystemPowerLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpGfxCoreLocked,
							 ProcessorDataType.GfxSubsystemPowerLimit, MsrAddressCodeEnum.MSR_PP1_POWER_LIMIT, true, ProcessorDetails.TdpSettingsInfo.PackagePowerMin,
							 ProcessorDetails.TdpSettingsInfo.PackagePowerMax, (float)ProcessorDetails.TdpSettingsInfo.PowerUnitRatio, out processorItemData);
					break;
				case ItemId.CoreVoltageModeLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpIACoreLocked,
							 ProcessorDataType.CoreVoltageModeLimit, MsrAddressCodeEnum.MSR_PP0_POWER_LIMIT, true, ProcessorDetails.TdpSettingsInfo.PackagePowerMin,
							 ProcessorDetails.TdpSettingsInfo.PackagePowerMax, (float)ProcessorDetails.TdpSettingsInfo.PowerUnitRatio, out processorItemData);
					break;
				// Time windows are not range-filtered, and their values are scaled by
				// TimeUnitRatio instead of PowerUnitRatio.
				case ItemId.GfxTimeLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpGfxCoreLocked,
							 ProcessorDataType.GfxTimeWindow, MsrAddressCodeEnum.MSR_PP1_TIME_WINDOW, false, 0, 0, (float)ProcessorDetails.TdpSettingsInfo.TimeUnitRatio, out processorItemData);
					break;
				case ItemId.CoreVoltageTimeLimit:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpIACoreLocked,
							 ProcessorDataType.CoreVoltageTimeWindow, MsrAddressCodeEnum.MSR_PP0_TIME_WINDOW, false, 0, 0, (float)ProcessorDetails.TdpSettingsInfo.TimeUnitRatio, out processorItemData);
					break;
				default:
					throw new DeviceNotPresentException("Wrong request for Processor data");
			}

			// Null here means the item was gated out or its register could not be read.
			itemData = processorItemData;
		}

		public void InitializeProcessorData(ItemId itemId, out MsrItemData<bool> itemData)
		{
			MsrItemData<bool> processorItemData = null;

			switch (itemId)
			{
				case ItemId.ProcessorModeActivate:
					// Unlike the other gated items, unsupported turbo throws instead of returning
					// null. Because the same check is passed as writability, the item is writable
					// whenever it is built.
					if (ProcessorDetails.IsTurboModeSupported())
					{
						_InitializeProcessorMode(itemId, ProcessorDetails.IsTurboModeSupported(), ProcessorDataType.ProcessorModeActivate, MsrAddressCodeEnum.MISC_ENABLE_MSR,
									 out processorItemData);
					}
					else
					{
						throw new DeviceNotPresentException(
							"Turbo Mode cannot be enabled in real-time without being initialized by the BIOS");
					}
					break;
				case ItemId.GfxPowerLimitDomainLocked:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpGfxCoreLocked,
							 ProcessorDataType.GfxPowerLimitDomainLocked, MsrAddressCodeEnum.MSR_PACKAGE_POWER_LIMIT_UNIT, out processorItemData);
					break;
				case ItemId.CoreVoltagePowerLimitDomainLocked:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpIACoreLocked,
							 ProcessorDataType.CoreVoltagePowerLimitDomainLocked, MsrAddressCodeEnum.MSR_PP0_POWER_LIMIT_LOCK, out processorItemData);
					break;
				case ItemId.PkgPowerLimitLocked:
					// Writability here depends only on IsTdpProgrammable, ignoring the package
					// lock flag that PkgTDPLocked checks.
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable,
							 ProcessorDataType.PkgPowerLimitLocked, MsrAddressCodeEnum.MSR_POWER_CTL, out processorItemData);
					break;
				case ItemId.PkgTDPLocked:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked,
							 ProcessorDataType.PkgTdpLocked, MsrAddressCodeEnum.MSR_PACKAGE_POWER_LIMIT, out processorItemData);
					break;
				case ItemId.DramDomainPowerLimitLocked:
					_InitializeProcessorMode(itemId, ProcessorDetails.TdpSettingsInfo.IsTdpProgrammable && !ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked,
							 ProcessorDataType.DramDomainPowerLimitLocked, MsrAddressCodeEnum.MSR_DRAM_POWER_LIMIT_LOCK, out processorItemData);
					break;
				default:
					throw new DeviceNotPresentException("Wrong request for Processor data");
			}

			itemData = processorItemData;
		}

		#region private functions
		private void _InitializeProcessorMode(ItemId itemId, bool isWritable, ProcessorDataType processorDataType,
							  MsrAddressCodeEnum msrAddressCodeEnum, bool useMinMax, float minimum,
							  float maximum, float valueConversionRatio, out MsrItemData<float> msrItemData)
		{
			MsrSettingsInitData msrSettingsInitData = null;
			MsrItemData<float> genericItemData = null;

			ulong andMask = 0;
			ulong orMask = 0;
			float settingValue = 0;
			float currentBiosValue = 0;
			ulong totalNumberOfValues = 0;
			ulong msrOutputValue = 0;
			ushort index = 0;

			// Created before the register read and dropped if the read fails.
			genericItemData = new MsrItemData<float>(itemId, isWritable, false, SettingModes.Normal);

			andMask = ProcessorDataCompare.GetAndMaskForDataType(processorDataType);
			totalNumberOfValues = ProcessorDataCompare.GetTotalNumberOfValuesFromOffset(processorDataType);

			var msrWrapper = IoC.Resolve<IMsrWrapper>();

			// If the register cannot be read, the helper returns null, so the item is not offered.
			if (!msrWrapper.ReadMsr(msrAddressCodeEnum, out msrOutputValue))
			{
				// the processor lacks this MSR: the item is not offered
				msrItemData = null;
				return;
			}

			// Read-only path: compute the current value from the register bits, then search the
			// offsets for the one that produces it.
			if (isWritable == false)
			{
				// READ Mode
				currentBiosValue = ProcessorDataCompare.GetCurrentValue(msrOutputValue, processorDataType,
												andMask);

				msrSettingsInitData = new MsrSettingsInitData();


				// The bound is inclusive, so totalNumberOfValues + 1 offsets are tried; a total of
				// 3 checks offsets 0, 1, 2 and 3.
				for (index = 0; index <= totalNumberOfValues; index++)
				{
					msrSettingsInitData = new MsrSettingsInitData();

					orMask = ProcessorDataCompare.GetOrMaskForDataType(processorDataType, index);
					settingValue = ProcessorDataCompare.GetNextValueFromOffset(processorDataType, index);

					// Uses exact float equality. When nothing matches, the loop runs out and the
					// mask and value from the last offset examined are the ones loaded below.
					if (currentBiosValue == settingValue)
					{
						break; // look at what the current BIOS configuration value is
					}
				}

				msrSettingsInitData.hwValueEntries.Add(new MsrDataEntry((uint)msrAddressCodeEnum, andMask,
												  orMask));
				// The single stored value is scaled by the conversion ratio; a raw 40 with a ratio
				// of 0.125 is shown as 5.
				genericItemData.LoadNewSettingValuePair(msrSettingsInitData, settingValue * valueConversionRatio);
			}
			else
			{
				// Writable path: each offset is a candidate, and each gets its own init data with
				// one register entry.
				for (index = 0; index <= totalNumberOfValues; index++)
				{
					msrSettingsInitData = new MsrSettingsInitData();

					orMask = ProcessorDataCompare.GetOrMaskForDataType(processorDataType, index);
					settingValue = ProcessorDataCompare.GetNextValueFromOffset(processorDataType, index);

					// Because && binds tighter than ||, an offset is kept when no range applies or
					// when its raw value lies within [minimum, maximum] inclusive. With a range of
					// 10 to 100, raw 5 is skipped and raw 10 is kept.
					if (useMinMax && settingValue >= minimum && settingValue <= maximum || !useMinMax)
					{
						msrSettingsInitData.hwValueEntries.Add(new MsrDataEntry((uint)msrAddressCodeEnum, andMask,
														  orMask));
						genericItemData.LoadNewSettingValuePair(msrSettingsInitData,
												settingValue * valueConversionRatio);
					}
				}
			}

			msrItemData = genericItemData;
		}

		/// <summary>
		/// Bool variant: it never reads the register, so it always returns a non-null item.
		/// </summary>
		private void _InitializeProcessorMode(ItemId itemId, bool isWritable, ProcessorDataType processorDataType,
							  MsrAddressCodeEnum msrAddressCodeEnum, out MsrItemData<bool> msrItemData)
		{
			MsrSettingsInitData msrSettingsInitData = null;
			MsrItemData<bool> genericItemData = null;

			ulong andMask = 0;
			ulong orMask = 0;
			bool isTrue = true;

			const ushort numTruefalse = 2;

			ushort index = 0;

			genericItemData = new MsrItemData<bool>(itemId, isWritable, false, SettingModes.Normal);

			andMask = ProcessorDataCompare.GetAndMaskForDataType(processorDataType);

			// Runs exactly twice. Index 1 adds the true entry and index 2 adds the false entry,
			// since isTrue flips after each pass.
			for (index = 1; index <= numTruefalse; index++)
			{
				msrSettingsInitData = new MsrSettingsInitData();

				// The OR mask is chosen by the boolean state, not by the loop index, while the AND
				// mask stays the same for both entries.
				orMask = ProcessorDataCompare.GetOrMaskForDataType(processorDataType, isTrue);

				msrSettingsInitData.hwValueEntries.Add(new MsrDataEntry((uint)msrAddressCodeEnum, andMask,
												  orMask));
				genericItemData.LoadNewSettingValuePair(msrSettingsInitData, isTrue);
				isTrue = !isTrue;
			}

			msrItemData = genericItemData;
		}

		#endregion
#pragma warning restore 1591
	}
}
