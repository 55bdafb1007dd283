namespace IccAccess
{
    /// <summary>
    /// The clock usages the ICC api defines
    /// </summary>
    public enum ClockUsage : int
    {
        /// <summary>
        ///  Base clock.
        /// </summary>
        Bclk = 0,

        /// <summary>
        /// Direct Media Interface.
        /// </summary>
        Dmi = 1,

        /// <summary>
        /// PCI Express Graphics.
        /// </summary>
        Peg = 2,

        /// <summary>
        /// PCI Express.
        /// </summary>
        Pcie = 3,

        /// <summary>
        /// PCI 33 MHz.
        /// </summary>
        Pci33 = 4,

        /// <summary>
        /// SATA.
        /// </summary>
        Sata = 6,

        /// <summary>
        /// USB 3.0.
        /// </summary>
        Usb3 = 7,

        /// <summary>
        /// The graphics clock.
        /// </summary>
        Gfx = 8,

        /// <summary>
        /// The graphics bending clock.
        /// </summary>
        GfxBending = 9,

        /// <summary>
        /// 27 MHz clock.
        /// </summary>
        Mhz27 = 10,

        /// <summary>
        /// The CPU clock (the base clock).
        /// </summary>
        CPU = Bclk
    }
}
