/*
 * Exposes XMP state after Init: status, profiles by selection, and an unsupported-profiles switch.
 */
using System.Collections.Generic;

namespace Intel.PerfTune.ServerUtilities.XMP
{
   public interface IXmpSupport
   {
      void Init();

      XmpStatus Status { get; }

      IDictionary<XmpSelection, IXmpProfile> Profiles { get; }

      bool AllowUnsupportedProfiles { get; }
   }
}
