using System;
using System.Collections.Generic;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Hardware data of one I/O setting value: the register fields it sets.
    /// </summary>
    /// <typeparam name="S">register width: byte, ushort or uint</typeparam>
    public class IoSettingsInitData<S>
    {
        /// <summary>
        /// Never null after construction. It starts empty and gets one entry per register field the
        /// value touches.
        /// </summary>
        public List<IoDataEntry<S>> hwValueEntries;

        public IoSettingsInitData()
        {
            hwValueEntries = new List<IoDataEntry<S>>();
        }
    }
}
