/*
 * Declares a public interface for sending hardware command messages by priority and shutting down,
 * plus an internal processing interface.
 */
using Intel.PerfTune.CommonDefs;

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
