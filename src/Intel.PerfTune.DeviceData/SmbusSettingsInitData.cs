using System;
using System.Collections.Generic;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Hardware data of one SMBus byte/word setting value: the SMBus commands (registers) with their masks.
    /// </summary>
    public class SmbusSettingsInitData<T>
    {
        /// <summary>
        /// A value may touch several registers, with one entry for each.
        /// </summary>
        public List<SmbusSetting<T>> settings;

        public SmbusSettingsInitData()
        {
            settings = new List<SmbusSetting<T>>();
        }
    }
}
