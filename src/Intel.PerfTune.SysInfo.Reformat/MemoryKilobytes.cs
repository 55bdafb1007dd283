/*
 * Formats a kilobyte count in binary steps of 1024, starting at KB.
 */
namespace Intel.PerfTune.SysInfo.Reformat
{
	class MemoryKilobytes : ByteHandlerBase, IReformatter
	{
		string IReformatter.Reformat(string input)
		{
			return ByteHandlerBase.Reformat(input, 1024, 1);
		}
	}
}
