namespace Intel.PerfTune.DeviceData
{
  /// <summary>
  /// 8-bit SMBus addresses of the thermal sensors on the DIMMs of SMBus segment 0, DIMM 0 to 7 (7-bit 0x18 to 0x1F).
  /// </summary>
  internal enum SmbusAddressDimmPerf : byte
  {
    /// <summary>
    /// Each 8-bit address is the 7-bit address shifted left by one; for example, 0x18 becomes 0x30.
    /// </summary>
    SEG00 = 0x30,
    SEG01 = 0x32,
    SEG02 = 0x34,
    SEG03 = 0x36,
    SEG04 = 0x38,
    SEG05 = 0x3A,
    SEG06 = 0x3C,
    SEG07 = 0x3E
  }
}
