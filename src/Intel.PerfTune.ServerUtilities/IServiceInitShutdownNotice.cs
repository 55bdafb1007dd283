/*
 * Lets a service check whether start and stop notices are needed, then send them.
 */
namespace Intel.PerfTune.ServerUtilities
{
    public interface IServiceInitShutdownNotice
    {
        bool NotificationRequired();
        void SendInitializationNotice();
        void SendShutdownNotice();
    }
}
