/*
 * Contract for turning one display string into another, or into null.
 */
namespace Intel.PerfTune.SysInfo
{
	interface IReformatter
	{
		string Reformat(string input);
	}
}
