using Intel.PerfTune.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Log;

namespace Intel.PerfTune.HardwareAbstraction
{
    public interface IHWCommandProcessor
    {
        void Shutdown();
        void SendMessage(IHardwareCommandMessage hwCmd, MessagePriority priority);
    }

	internal interface IHardwareCommandProcessor
	{
        void ProcessHardwareCommand();
        bool DeviceReady { get; }
	}
}
