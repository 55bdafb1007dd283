/*
 * Renders the first whitespace-separated token as lowercase hex with a 0x prefix, e.g. "255 x"
 * gives "0xff"; unparsable input is logged and returned as is.
 */
using System;
using System.Globalization;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.SysInfo.Reformat
{
	class ShowHex : IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			ulong val;
			if(ulong.TryParse(input.Split()[0], out val))
			{
				return string.Format(CultureInfo.InvariantCulture, "0x{0:x}", val);
			}
			else
			{
				Logger.TraceError("Invalid ShowHex Input! Failed to parse: \"{0}\".", input);
				return input;
			}
		}
	}
}
