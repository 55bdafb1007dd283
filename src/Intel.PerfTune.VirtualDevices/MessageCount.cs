using System.Collections.Generic;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.ItemPrioritization;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Container class for lists of events on which I'm interested in receiving response messages
    /// </summary>
    class MessageCount
    {
        public IVirtualDeviceCommandProcessing cmd;
        /// <summary>
        /// Event ids whose responses are awaited on behalf of cmd. The list starts empty.
        /// </summary>
        public List<EventId> eventIdList = new List<EventId>();

        public MessageCount(IVirtualDeviceCommandProcessing myCmd)
        {
            cmd = myCmd;
        }
    }
}
