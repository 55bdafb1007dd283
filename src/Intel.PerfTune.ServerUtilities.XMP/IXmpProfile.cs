/*
 * Defines the contract for one XMP memory profile and the terms it uses. A profile is a cloneable,
 * comparable map from each timing, voltage or command-optimization setting to its values, plus a
 * flag marking unsupported profiles. The setting keys are byte enum members whose XmlEnum names
 * fix their XML form. The read/write optimization codes are a separate byte enum.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Intel.PerfTune.ServerUtilities.XMP
{
   /// <summary>
   /// In the XmpProfile implementation, equality compares only the Profile value of each setting
   /// and ignores Platform values and IsUnsupportedProfile. Clone gives the copy its own dictionary
   /// of new entries.
   /// </summary>
   public interface IXmpProfile : System.ICloneable,
                                  System.IEquatable<IXmpProfile>
   {
      IDictionary<XmpProfileSettings, XmpProfileValues> ProfileSettings { get; }

      bool IsUnsupportedProfile { get; set; }
   }

   public enum XmpProfileSettings: byte
   {
      [XmlEnum("RecommendedChannelConfig")]
      RecommendedChannelConfig,
      [XmlEnum("ProfileRevision")]
      ProfileRevision,
      [XmlEnum("MemoryVoltage")]
      MemoryVoltage,
      [XmlEnum("MemoryFrequency")]
      MemoryFrequency,
      [XmlEnum("MemoryMultiplier")]
      MemoryMultiplier,
      [XmlEnum("CPC")]
      CPC,
      [XmlEnum("RTWCmdOpt")]
      ReadToWriteCmdOptimizations,
      [XmlEnum("WTRCmdOpt")]
      WriteToReadCmdOptimizations,
      [XmlEnum("BTBCmdOpt")]
      BackToBackCmdOptimizations,
      [XmlEnum("tCK")]
      tCK,
      [XmlEnum("tCKmin")]
      tCKmin,
      [XmlEnum("tAA")]
      tAA,
      [XmlEnum("tCL")]
      tCL,
      [XmlEnum("tCWL")]
      tCWL,
      [XmlEnum("tRP")]
      tRP,
      [XmlEnum("tRCD")]
      tRCD,
      [XmlEnum("tWR")]
      tWR,
      [XmlEnum("tWRmin")]
      tWRmin,
      [XmlEnum("tRASmin")]
      tRASmin,
      [XmlEnum("tRC")]
      tRC,
      [XmlEnum("tREFI")]
      tREFI,
      [XmlEnum("tRFC")]
      tRFC,
      [XmlEnum("tRTP")]
      tRTP,
      [XmlEnum("tRRD")]
      tRRD,
      [XmlEnum("tFAW")]
      tFAW,
      [XmlEnum("tWTR")]
      tWTR,
      [XmlEnum("MemoryControllerVoltage")]
      MemoryControllerVoltage,

      // names of the XMP knob bindings
      MemoryClock = MemoryMultiplier,
      /// <summary>
      /// These knob-binding names, like MemoryClock above, are aliases that carry the same byte as
      /// the field they name. So Cas and tCL, both 12, are the same dictionary key.
      /// </summary>
      Voltages = MemoryVoltage,
      Extension3 = MemoryControllerVoltage,
      Cas = tCL,
      CasWriteLatency = tCWL,
      RasToCas = tRCD,
      RowPrecharge = tRP,
      ActiveToPrecharge = tRASmin,
      WriteRecovery = tWR,
      AutoRefreshCycle = tRFC,
      RasToRas = tRRD,
      WriteToRead = tWTR,
      ReadToPrecharge = tRTP,
      FourBankActToAct = tFAW,
      RowCycle = tRC,
      RefreshRateMultiplier = tREFI
   }

   /// <summary>
   /// Default is 0, ClkPullIn1 to ClkPullIn7 are 1 to 7, Reserved is 8, and ClkPushOut1 to
   /// ClkPushOut7 are 9 to 15, so ClkPushOut n has the value n + 8.
   /// </summary>
   public enum XmpReadWriteOptimizations : byte
   {
      [XmlEnum("Default")]
      Default = 0,
      [XmlEnum("ClkPullIn1")]
      ClkPullIn1,
      [XmlEnum("ClkPullIn2")]
      ClkPullIn2,
      [XmlEnum("ClkPullIn3")]
      ClkPullIn3,
      [XmlEnum("ClkPullIn4")]
      ClkPullIn4,
      [XmlEnum("ClkPullIn5")]
      ClkPullIn5,
      [XmlEnum("ClkPullIn6")]
      ClkPullIn6,
      [XmlEnum("ClkPullIn7")]
      ClkPullIn7,
      [XmlEnum("Reserved")]
      Reserved,
      [XmlEnum("ClkPushOut1")]
      ClkPushOut1,
      [XmlEnum("ClkPushOut2")]
      ClkPushOut2,
      [XmlEnum("ClkPushOut3")]
      ClkPushOut3,
      [XmlEnum("ClkPushOut4")]
      ClkPushOut4,
      [XmlEnum("ClkPushOut5")]
      ClkPushOut5,
      [XmlEnum("ClkPushOut6")]
      ClkPushOut6,
      [XmlEnum("ClkPushOut7")]
      ClkPushOut7
   }
}
