/*
 * Gives the byte codes of SMBIOS structure types for BIOS, base board and memory device.
 */
namespace Intel.PlatformDetection {
	public enum SmbiosType : byte {
		BIOS_TYPE = 0,
		BASE_BOARD_TYPE = 2,
		MEMORY_DEVICE_TYPE = 17
	}
}
