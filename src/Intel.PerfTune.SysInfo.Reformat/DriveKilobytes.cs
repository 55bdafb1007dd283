/*
 * Formats a kilobyte count in decimal steps of 1000, starting at KB.
 */
namespace Intel.PerfTune.SysInfo.Reformat
{
	class DriveKilobytes : ByteHandlerBase, IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			return ByteHandlerBase.Reformat(input, 1000, 1);
		}
	}
}
