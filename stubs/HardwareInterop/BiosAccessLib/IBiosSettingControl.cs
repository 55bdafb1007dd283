// Stand-in for the BiosAccessLib.IBiosSettingControl COM interface (Intel BIOS access library): the BIOS
// setting interface (SMI) of the simulated board (stubs/platform.xml, <bios>).
namespace BiosAccessLib
{
    public interface IBiosSettingControl
    {
        void BiosGetLastError(out uint EbxRetVal, out uint EcxRetVal);

        void InitNoticeRequired(out byte isRequired);

        void NotifyServiceInitialization();

        void NotifyServiceShutdown();

        void ReadSetting(byte BiosImplementationType, out ushort SettingIndex);

        void ReadSettingActiveAtBoot(byte BiosImplementationType, out ushort SettingIndex);

        void WriteSetting(byte BiosImplementationType, ushort SettingIndex);

        void WriteSettingAutomatic(byte BiosImplementationType);

        void ReadSettingAtBootAutomaticMode(byte BiosImplementationType, out int AutomaticMode);

        void ReadSettingAutomaticMode(byte BiosImplementationType, out int AutomaticMode);
    }
}
