using System.Collections.Generic;

using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// System information: the system's components
    /// </summary>
    public interface ISystemInfoModel
    {
        bool Initialize();

        List<ComponentInfo> GetSystemComponents();
    }
}
