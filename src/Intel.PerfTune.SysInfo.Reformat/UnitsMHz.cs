/*
 * Prints the first whitespace-separated token as a comma-grouped integer followed by MHz, e.g.
 * "3400" becomes "3,400 MHz"; non-numeric input is logged and returned unchanged.
 */
using System;
using System.Globalization;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.SysInfo.Reformat
{
	class UnitsMHz : IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			ulong val;
			if(ulong.TryParse(input.Split()[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
			{
				return val.ToString("#,### MHz", CultureInfo.InvariantCulture);
			}
			else
			{
				Logger.TraceError("Invalid UnitsMHz.Reformat Input! Failed to parse: \"{0}\".", input);
				return input;
			}
		}
	}
}
