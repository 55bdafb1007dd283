namespace Intel.PlatformDetection {
	public enum Platform {
		Nehalem,
		Sandybridge,
		Unknown
	}
}
