/*
 * Formats a byte count in decimal steps of 1000, starting at B.
 */
namespace Intel.PerfTune.SysInfo.Reformat
{
	class DriveBytes : ByteHandlerBase, IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			return ByteHandlerBase.Reformat(input, 1000, 0);
		}
	}
}
