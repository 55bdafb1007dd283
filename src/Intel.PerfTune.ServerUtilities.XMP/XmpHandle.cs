using Intel.PerfTune.DriverWrappers;
using System.Collections.Generic;

namespace Intel.PerfTune.ServerUtilities.XMP
{
   /// <summary>
   /// Reads one memory stick's profiles over SMBus, keyed so each selection holds one profile.
   /// </summary>
   internal interface IXmpHandle
   {
      // XMP standard is maintaining two profiles which can be activated or deactivated
      // So need to store both of them for all the memory modules!
      Dictionary<XmpSelection, IXmpProfile> ReadXmpProfiles(ISmbusControl smb, byte revision,
                                                            byte memoryStick);
   }
}
