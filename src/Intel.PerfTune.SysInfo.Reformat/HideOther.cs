/*
 * Returns null for values reading Other or Unknown, ignoring case and surrounding whitespace, and
 * passes any other value through untouched.
 */
using System;

namespace Intel.PerfTune.SysInfo.Reformat
{
	class HideOther : IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			string check = input.Trim();
			if(string.Compare(check, "Other", StringComparison.OrdinalIgnoreCase) == 0 ||
			   string.Compare(check, "Unknown", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return null;
			}
			return input;
		}
	}
}
