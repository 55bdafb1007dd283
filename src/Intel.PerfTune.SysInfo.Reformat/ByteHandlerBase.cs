/*
 * Turns a leading unsigned integer in a string into a scaled size with a unit suffix, shared by
 * the drive and memory reformatters.
 */
using System;
using System.Globalization;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.SysInfo.Reformat
{
	class ByteHandlerBase
	{
		static string[] UNITS = new string[] { "B", "KB", "MB", "GB", "TB" };

		public ByteHandlerBase() { }

		protected static string Reformat(string input, float multiplier, uint startIndex)
		{
			ulong val;
			if(ulong.TryParse(input.Split()[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
			{
				uint i = startIndex;
				float remainder = val;
				// Divides until the value is below the multiplier or the unit is TB; e.g. 1536
				// with multiplier 1024 and start index 0 ends at 1.5 and index 1, giving "1.50
				// KB".
				for(; remainder >= multiplier && (i < (UNITS.Length - 1)); remainder /= multiplier, ++i) { }
				return remainder.ToString("#,###.00 ", CultureInfo.InvariantCulture) + UNITS[i];
			}
			else
			{
				Logger.TraceError("Invalid ByteHandlerBase.Reformat Input! Failed to parse: \"{0}\".", input);
				return input;
			}
		}
	}
}
