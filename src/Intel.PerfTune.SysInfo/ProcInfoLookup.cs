/*
 * Builds string getters for processor identification and live tuning values. Identification
 * getters format values from ProcessorDetails, with family, model, stepping, type and microcode
 * shown as lowercase hex with a 0x prefix. The speed and voltage getters resolve the tuning
 * service through IoC on every call and read the active operand of a named knob, treating a
 * missing operand as zero. Unlike the SMBIOS lookups, every getter is set unconditionally in the
 * static constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;
using Intel.Utilities;

namespace Intel.PerfTune.SysInfo
{
	static internal class ProcInfoLookup
	{
		/// <summary>
		/// Knob identifiers used to index the current tuning state's knobs when computing speed and
		/// voltage.
		/// </summary>
		static readonly KnobID HOST_CLOCK_FREQUENCY_KNOB = new KnobID("HostClockFrequency");
		static readonly KnobID MAX_NON_TURBO_KNOB = new KnobID("MaxNonTurboRatio");
		static readonly KnobID CORE_VOLTAGE_KNOB = new KnobID("CPUCoreVoltage");
		static public Func<string> BrandStringFunc {get; private set;}
		static public Func<string> CoresFunc {get; private set;}
		static public Func<string> ExtFamilyFunc {get; private set;}
		static public Func<string> ExtModelFunc {get; private set;}
		static public Func<string> FamilyFunc {get; private set;}
		static public Func<string> InstSetFunc {get; private set;}
		static public Func<string> FeatureFlagFunc {get; private set;}
		static public Func<string> MicrocodePatchFunc {get; private set;}
		static public Func<string> ModelFunc {get; private set;}
		static public Func<string> SteppingFunc {get; private set;}
		static public Func<string> ThreadsFunc {get; private set;}
		static public Func<string> ThreadsPerCoreFunc {get; private set;}
		static public Func<string> TypeFunc {get; private set;}
		static public Func<string> CurrentSpeedFunc {get; private set;}
		static public Func<string> CoreVoltageFunc {get; private set;}

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		static ProcInfoLookup()
		{
			BrandStringFunc = () => ProcessorDetails.GetProcessorBrandString();
			CoresFunc = () => ProcessorDetails.CoreCount.ToString(CultureInfo.InvariantCulture);
			ExtFamilyFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.ExtFamily);
			ExtModelFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.ExtModel);
			FamilyFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.Family);
			InstSetFunc = () => ProcessorDetails.ProcessorInstructions;
			// The two feature strings are concatenated directly, with no separator between them.
			FeatureFlagFunc = () => ProcessorDetails.EcxProcessorFeatures + ProcessorDetails.EdxProcessorFeatures;
			MicrocodePatchFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.MicrocodeUpdate);
			ModelFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.Model);
			SteppingFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.Stepping);
			ThreadsFunc = () => ProcessorDetails.ThreadCount.ToString(CultureInfo.InvariantCulture);
			ThreadsPerCoreFunc = () => ProcessorDetails.ThreadsPerCore.ToString(CultureInfo.InvariantCulture);
			TypeFunc = () => string.Format(CultureInfo.InvariantCulture, "0x{0:x}", ProcessorDetails.Type);
			// The comma right before the decimal point in "0,.000" divides by 1000, so a host
			// clock of 100 times a ratio of 34, i.e. 3400, prints as "3.400 GHz".
			CurrentSpeedFunc = () => {
				decimal clockSpeed = CurrentSpeed;
				return clockSpeed.ToString("0,.000 GHz", CultureInfo.InvariantCulture);};
			CoreVoltageFunc = () => CoreVoltage.ToString("0.000 V", CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Multiplies the active host clock operand by the max non-turbo ratio operand; if either
		/// operand is missing it counts as zero, so the product is zero.
		/// </summary>
		static decimal CurrentSpeed
		{
			get
			{
				IState current = IoC.Resolve<ITuning>().CurrentState;
				decimal host = current.Knobs[HOST_CLOCK_FREQUENCY_KNOB].Values.Active.Operand ?? 0.0m;
				decimal ratio = current.Knobs[MAX_NON_TURBO_KNOB].Values.Active.Operand ?? 0.0m;

				return host * ratio;
			}
		}

		/// <summary>
		/// Active core voltage operand, or zero when it has none; the getter prints it with three
		/// decimals and a V suffix.
		/// </summary>
		static decimal CoreVoltage
		{
			get
			{
				return IoC.Resolve<ITuning>().CurrentState.Knobs[CORE_VOLTAGE_KNOB].Values.Active.Operand ?? 0.0m;
			}
		}
	}
}
