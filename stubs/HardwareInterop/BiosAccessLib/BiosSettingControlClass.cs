// Stand-in for BiosAccessLib.BiosSettingControlClass (COM interop, Intel BIOS access library): reads and writes
// the simulated board's BIOS settings (stubs/platform.xml, <bios><setting>). A setting is an entry index of its
// table. A write is stored for the next boot: ReadSetting returns it, ReadSettingActiveAtBoot keeps returning
// the entry this boot started with until the next start of the process, which boots with it (BiosState's
// non-volatile store). Refused requests fault and are reported by
// BiosGetLastError. The state is shared by the process like the one BIOS.
using HardwareInterop;

namespace BiosAccessLib
{
    public class BiosSettingControlClass : IBiosSettingControl
    {
        /// <summary>Status (EBX) and implementation type (ECX) of the last refused request; 0, 0 when none was.</summary>
        public void BiosGetLastError(out uint EbxRetVal, out uint EcxRetVal)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                EbxRetVal = bios.LastStatus;
                EcxRetVal = bios.LastType;
            }
        }

        /// <summary>1 while the BIOS wants the service-started notice and has not had it.</summary>
        public void InitNoticeRequired(out byte isRequired)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                isRequired = (byte)(PlatformFile.Number(bios.Tables, "initNoticeRequired", 0) != 0 && !bios.ServiceNotified ? 1 : 0);
            }
        }

        /// <summary>The service-started notice: an SMI (the SMI command value written to the SMI port).</summary>
        public void NotifyServiceInitialization()
        {
            Notify(true);
        }

        public void NotifyServiceShutdown()
        {
            Notify(false);
        }

        public void ReadSetting(byte BiosImplementationType, out ushort SettingIndex)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                SettingIndex = bios.Require(BiosImplementationType).NextIndex;
            }
        }

        public void ReadSettingActiveAtBoot(byte BiosImplementationType, out ushort SettingIndex)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                SettingIndex = bios.Require(BiosImplementationType).BootIndex;
            }
        }

        public void WriteSetting(byte BiosImplementationType, ushort SettingIndex)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                BiosSetting setting = bios.Require(BiosImplementationType);
                if (SettingIndex >= setting.Values.Count)
                    throw bios.Refuse(BiosState.StatusInvalidSetting, BiosImplementationType, "Entry index out of range for BIOS setting type {0}");
                setting.NextIndex = SettingIndex;
                setting.NextAuto = false;
                bios.StoreNextBoot();
                bios.LastStatus = 0;
                bios.LastType = 0;
            }
        }

        /// <summary>Selects the hardware-controlled (Auto) mode for the next boot.</summary>
        public void WriteSettingAutomatic(byte BiosImplementationType)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                BiosSetting setting = bios.Require(BiosImplementationType);
                if (!setting.SupportsAuto)
                    throw bios.Refuse(BiosState.StatusInvalidSetting, BiosImplementationType, "BIOS setting type {0} has no automatic mode");
                setting.NextAuto = true;
                setting.NextIndex = setting.DefaultIndex;
                bios.StoreNextBoot();
                bios.LastStatus = 0;
                bios.LastType = 0;
            }
        }

        public void ReadSettingAtBootAutomaticMode(byte BiosImplementationType, out int AutomaticMode)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                AutomaticMode = bios.Require(BiosImplementationType).BootAuto ? 1 : 0;
            }
        }

        public void ReadSettingAutomaticMode(byte BiosImplementationType, out int AutomaticMode)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                AutomaticMode = bios.Require(BiosImplementationType).NextAuto ? 1 : 0;
            }
        }

        private static void Notify(bool serviceRunning)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                uint port = (uint)PlatformFile.Number(bios.Tables, "smiPort", 0xB2);
                uint command = (uint)PlatformFile.Number(bios.Tables, "smiCommandValue", 0);
                ChipsetState.Instance.WritePort(port, command, 8);
                bios.ServiceNotified = serviceRunning;
            }
        }
    }
}
