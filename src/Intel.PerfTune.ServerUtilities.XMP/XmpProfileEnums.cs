/*
 * Defines the profile selector, a flag set of supported CAS latencies and a flag set of XMP
 * detection status. Because the last two are flags, several values combine in one field.
 */
using System;
using System.Xml.Serialization;

namespace Intel.PerfTune.ServerUtilities.XMP
{
   public enum XmpSelection : uint
   {
      [XmlEnum("ProfileNone")]
      ProfileNone = 0,
      [XmlEnum("Profile1")]
      Profile1,
      [XmlEnum("Profile2")]
      Profile2,

      /// <summary>
      /// Off is an alias of ProfileNone; both are 0.
      /// </summary>
      Off = ProfileNone
   }

   [Flags]
   public enum XmpCasSupported : ushort
   {
      /// <summary>
      /// Bit n stands for CL(n + 4). For example, CL9 is bit 5 (0x0020), so a mask of 0x0060 means
      /// CL9 and CL10.
      /// </summary>
      CL4  = 0x0001,
      CL5  = 0x0002,
      CL6  = 0x0004,
      CL7  = 0x0008,
      CL8  = 0x0010,
      CL9  = 0x0020,
      CL10 = 0x0040,
      CL11 = 0x0080,
      CL12 = 0x0100,
      CL13 = 0x0200,
      CL14 = 0x0400,
      CL15 = 0x0800,
      CL16 = 0x1000,
      CL17 = 0x2000,
      CL18 = 0x4000
   }

   [Flags]
   public enum XmpStatus : ushort
   {
      /// <summary>
      /// XmpNone is 0, so HasFlag(XmpNone) is true for every value; test single bits with &amp;
      /// instead.
      /// </summary>
      XmpNone                    = 0x0000,
      XmpMemoryFound             = 0x0001,
      NonDDR3MemoryFound         = 0x0002,
      NonXmpEnabledMemoryFound   = 0x0004,
      NonMatchingProfilesFound   = 0x0008,
      UnsupportedProfilesFound   = 0x0010,
      Profile1                   = 0x0020,
      Profile2                   = 0x0040,
      XmpInitializationFailure   = 0x0080,

      /// <summary>
      /// The aliases below reuse the primary bits and add no states, so Profile1Available |
      /// Profile2Available equals 0x0060.
      /// </summary>
      XmpPresent                 = XmpMemoryFound,
      EnumerationSucceeded       = XmpMemoryFound,
      XmpNotRegDIMM              = NonDDR3MemoryFound,
      NonDDR3Memory              = NonDDR3MemoryFound,
      XmpNotPresent              = NonXmpEnabledMemoryFound,
      NonXmpMemory               = NonXmpEnabledMemoryFound,
      XmpNotMatching             = NonMatchingProfilesFound,
      NonMatchingProfiles        = NonMatchingProfilesFound,
      XmpUnsupportedProfileFound = UnsupportedProfilesFound,
      XmpAvailableProfile1       = Profile1,
      Profile1Available          = Profile1,
      XmpAvailableProfile2       = Profile2,
      Profile2Available          = Profile2,
      InitializationFailed       = XmpInitializationFailure
   }
}
