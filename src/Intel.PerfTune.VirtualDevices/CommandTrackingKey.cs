/*
 * Pairs an item id with an event id as one tracking key, and bundles that key with two flags: one
 * for whether the event id was found, one for whether the update is complete.
 */
using System;

using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.VirtualDevices
{
    internal struct CommandTrackingKey
    {
        public ItemId KeyItemId;
        public EventId KeyEventId;
    }

    internal struct HwEventIdAndUpdate
    {
        public Boolean EventIdFound;
        public Boolean UpdateComplete;
        public CommandTrackingKey CurrentCommandTrackingKey;
    }
}
