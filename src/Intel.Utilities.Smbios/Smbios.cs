/*
 * Declares byte-backed SMBIOS codes as enums for structure types, memory form factors and memory
 * device types, plus a struct with one bool per memory type detail flag. Nothing here reads
 * firmware tables. The enums only give names to raw bytes, so casting an unlisted byte still
 * yields a value, just one with no named member.
 */
using System;
using System.Management;

namespace Intel.Utilities.Smbios
{
/// SMBIOS values
/// See http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_2.9.0.pdf

public enum SmbiosType : byte
{
    /// <summary>
    /// Only three structure types are named here, so any other type byte casts to an unnamed value.
    /// </summary>
    BIOS_TYPE = 0,
    BASE_BOARD_TYPE = 2,
    MEMORY_DEVICE_TYPE = 17
}

public enum MemoryFormFactor : byte
{
    OTHER = 0x01,
    UNKNOWN = 0x02,
    SIMM = 0x03,
    SIP = 0x04,
    CHIP = 0x05,
    DIP = 0x06,
    ZIP = 0x07,
    PROPRIETARY_CARD = 0x08,
    DIMM = 0x09,
    TSOP = 0x0A,
    ROW_OF_CHIPS = 0x0B,
    RIMM = 0x0C,
    SODIMM = 0x0D,
    SRIMM = 0x0E,
    FBDIMM = 0x0F
};

public enum MemoryDeviceType : byte
{
    OTHER = 0x01,
    UNKNOWN = 0x02,
    DRAM = 0x03,
    EDRAM = 0x04,
    VRAM = 0x05,
    SRAM = 0x06,
    RAM = 0x07,
    ROM = 0x08,
    FLASH = 0x09,
    EEPROM = 0x0A,
    FEPROM = 0x0B,
    EPROM = 0x0C,
    CDRAM = 0x0D,
    THREE_DRAM = 0x0E,
    SDRAM = 0x0F,
    SGRAM = 0x10,
    RDRAM = 0x11,
    DDR = 0x12,
    DDR2 = 0x13,
    DDR2_FB_DIMM = 0x14,
    /// <summary>
    /// Codes 0x15 to 0x17 have no member, so DDR3 does not follow DDR2_FB_DIMM consecutively.
    /// </summary>
    DDR3 = 0x18
};

/// <summary>
/// Has no methods, so it records no bit positions for these flags.
/// </summary>
public struct MemoryTypeDetail
{
    public bool Reserved;
    public bool Other;
    public bool Unknown;
    public bool FastPaged;
    public bool StaticColumn;
    public bool PseudoStatic;
    public bool RAMBUS;
    public bool Synchronous;
    public bool CMOS;
    public bool EDO;
    public bool WindowDRAM;
    public bool CacheDRAM;
    public bool NonVolatile;
};

}
