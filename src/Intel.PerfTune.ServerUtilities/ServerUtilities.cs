using System;
using Intel.PerfTune.DriverWrappers;
using System.Xml.Serialization;

namespace Intel.PerfTune.ServerUtilities
{
   /// <summary>
   /// Flags, so several sets combine into one value; each member must stay a single distinct bit.
   /// </summary>
   [Flags]
   public enum ProcessorInstructionSets : uint
   {
      TSC       = 0x00000001, // Timestamp Counter.
      MMX       = 0x00000010, // Multimedia Extensions instruction set.
      SSE       = 0x00000040, // Streaming SIMD Extensions.
      SSE2      = 0x00000080, // Streaming SIMD Extensions 2.
      SSE3      = 0x00000100, // Streaming SIMD Extensions 3.
      SSSE3     = 0x00000800, // Supplemental Streaming SIMD Extensions 3.
      SSE4_1    = 0x00002000, // Streaming SIMD Extensions 4.1.
      SSE4_2    = 0x00004000, // Streaming SIMD Extensions 4.2.
      AESNI     = 0x00020000, // Advanced Encryption Standard (AES) New Instructions.
      AVX       = 0x00100000, // Advanced Vector extensions
   }

   public static class ProcessorModels
   {
      /// <summary>
      /// Applied to a CPUID signature before comparing it with the models below. Those models have
      /// the masked-out bits clear, e.g. the stepping in the low four bits.
      /// </summary>
      public const uint ProcessorFamilyTypeMask = 0x0FFF3FF0;

      public const uint NehalemProcessorBloomfieldModel        = 0x000106A0;
      public const uint SandybridgeProcessorModel              = 0x000206A0;
      public const uint JaketownProcessorModel                 = 0x000206D0;

      public const uint NehalemProcessorClarksfieldModel       = 0x000106E0;
      public const uint WestmereProcessorGulftownModel         = 0x000206C0;
      public const uint WestmereProcessorClarkdaleModel        = 0x00020650;
      
      public const uint NehalemProcessorEXModel                = 0x000206E0;
      public const uint WestmereProcessorEXModel               = 0x000206F0;
   }
}
