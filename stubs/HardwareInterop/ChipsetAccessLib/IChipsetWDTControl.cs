// Stand-in for the ChipsetAccessLib.IChipsetWDTControl COM interface (Intel chipset access library):
// the chipset watchdog timer of the simulated machine in stubs/platform.xml.
namespace ChipsetAccessLib
{
    public interface IChipsetWDTControl
    {
        void ClaimWdtControl();

        void RequestBiosToOsWdt(uint TimeRequestInSeconds);

        void WdtGetBiosToOsSupport(out int BiosToOsSupport);

        void WdtGetTimeOutCapabilities(out uint MinTimeOutInMs, out uint MaxTimeOutInMs, out uint TimeOutResolution);

        void WdtIsPresent(out int IsPresent);

        void WdtIsRunning(out int IsRunning, out uint TimeOutMs, out uint ReloadTimeInMs);

        void WdtPing();

        void WdtStart(uint TimeOutInMs, uint ReloadPeriodInMs);

        void WdtStop();

        void WdtTimeoutOccurred(out int WDTTimeout, int ClearState);
    }
}
