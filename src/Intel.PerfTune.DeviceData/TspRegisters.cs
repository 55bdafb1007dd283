namespace Intel.PerfTune.DeviceData
{
  /// <summary>
  /// Registers of a JEDEC thermal sensor on a DIMM (TS on DIMM), read as SMBus words.
  /// </summary>
  internal enum TspRegisters : byte
  {
    /// <summary>
    /// Temperature register, read as a word.
    /// </summary>
    TSP_TEMP = 0x05
  }
}
