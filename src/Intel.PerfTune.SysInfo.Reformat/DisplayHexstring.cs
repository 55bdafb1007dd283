/*
 * Decodes a string of hex digit pairs into characters, one character per pair, and trims the
 * result; text that is not hex is logged and returned unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.SysInfo.Reformat
{
	class DisplayHexstring : IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			Func<string, char, string> StringBuilder = (string init, char val) => init+val;

			string ret;
			try
			{
				// Groups characters by index halved, so "4142" splits into "41" and "42" and
				// decodes to "AB"; an odd length leaves a one-digit final group.
				ret = input.Select(
					(c, i) => new {Index = i, Value = c}).GroupBy(
						chr => (chr.Index >> 1), chr => chr.Value).Select(
						grp => new {chrgrp = grp, chrstr = grp.Aggregate("", StringBuilder)}).Select(
						c => (char)byte.Parse(c.chrstr, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).Aggregate(
						"", StringBuilder).Trim();
			}
			catch(FormatException e)
			{
				Logger.TraceError("DisplayHexstring Exception while Reformatting \"{0}\".  Exception Info: {1}", input, LogTools.ExceptionDump(e));
				ret = input;
			}
			return ret;
		}
	}
}
