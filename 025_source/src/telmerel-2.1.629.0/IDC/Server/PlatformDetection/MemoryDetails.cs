namespace Intel.PlatformDetection {
	public struct MemoryTypeDetail {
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
	}
}
