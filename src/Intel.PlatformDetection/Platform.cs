/*
 * Lists platform families, numbered implicitly from zero, so Unknown equals 2.
 */
namespace Intel.PlatformDetection {
	public enum Platform {
		Nehalem,
		Sandybridge,
		Unknown,
		IVYBRIDGE,
		HASWELL,
		N450,
		Server
	}
}
