/*
 * Decodes one XMP 1.x memory profile from a module's SPD bytes over SMBus. ReadProfile first picks
 * the medium timebase byte pair, then reads each timing byte or word at a fixed offset, shifted by
 * 0x23 for the second profile, and multiplies the raw count by that timebase. A few timings are
 * 12-bit values split between a shared nibble byte and a low byte. The memory controller voltage
 * is read only from revision 1.2 on, and the revision byte is stored both raw and as a decimal
 * number.
 */
using System;
using System.Globalization;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.ServerUtilities.XMP;


namespace Intel.PerfTune.ServerUtilities.XMP
{
    internal class XmpHandle1x : AbstractXmpHandle
    {
        /// <summary>
        /// Revision bytes keep the major number in the high nibble and the minor number in the low
        /// nibble, so 0x12 means 1.2.
        /// </summary>
        public const Byte REVISION_BYTE_1_0 = 0x10;
        public const Byte REVISION_BYTE_1_1 = 0x11;
        public const Byte REVISION_BYTE_1_2 = 0x12;    
        public const Byte REVISION_BYTE_1_3 = 0x13;

        private const Byte OFFSET_MTB_DIVIDEND = 0xB4;
        private const Byte OFFSET_MTB_DIVISOR = 0xB5;
        private const Byte OFFSET_VDD_VOLTAGE = 0xB9;

        private const Byte OFFSET_MINTCK = 0xBA;
        private const Byte OFFSET_MINTAA = 0xBB;
        private const Byte OFFSET_SUPPORTEDCAS = 0xBC;
        private const Byte OFFSET_MINTCWL = 0xBE;
        private const Byte OFFSET_MINTRP = 0xBF;
        private const Byte OFFSET_MINTRCD = 0xC0;
        private const Byte OFFSET_MINTWR = 0xC1;
        private const Byte OFFSET_UNIBBLE_TRAS_TRC = 0xC2;
        private const Byte OFFSET_MINTRAS = 0xC3;
        private const Byte OFFSET_MINTRC = 0xC4;
        private const Byte OFFSET_MAXTREFI = 0xC5;
        private const Byte OFFSET_MINTRFC = 0xC7;
        private const Byte OFFSET_MINTRTP = 0xC9;
        private const Byte OFFSET_MINTRRD = 0xCA;
        private const Byte OFFSET_MINTFAW_UN = 0xCB;
        private const Byte OFFSET_MINTFAW = 0xCC;
        private const Byte OFFSET_MINTWTR = 0xCD;
        private const Byte OFFSET_PULLIN_WRRW = 0xCE;
        private const Byte OFFSET_PULLIN_BTB = 0xCF;
        private const Byte OFFSET_CMDRATE = 0xD0;
        
        //Revision 1.2 and later
        private const Byte OFFSET_MEMCTRL_VOLTAGE = 0xD2;

        /// <summary>
        /// Builds major.minor from the two nibbles by parsing "." followed by the low nibble as
        /// text. The invariant culture keeps the dot as the decimal separator on any locale, so
        /// 0x13 gives 1 + 0.3 = 1.3.
        /// </summary>
        private float GetProfileRevision(Byte input)
        {
            float profileRev = (Byte)((input & 0xF0) >> 4);

            profileRev += (float)Convert.ToDouble("." + Convert.ToString(input & 0X0F), CultureInfo.InvariantCulture);

            return profileRev;
        }

        /// <summary>
        /// Bits 5-6 give whole volts, bits 0-4 add steps of 0.05, and bit 7 is ignored, so 0x2A
        /// gives 1 + 10 × 0.05 = 1.5.
        /// </summary>
        private float GetModuleVoltage(Byte input)
        {
            float voltage = ((input & 0x60) >> 5);

            voltage += (float)(0.05 * (input & 0x1F));

            return voltage;
        }

        protected override XmpProfile ReadProfile(ISmbusControl smb, Byte profileNum, Byte revision, Byte memoryStick)
        {
            XmpProfile profile = new XmpProfile();
            Byte val;
            Byte upper;
            UInt16 val16;
            float mtb;
            // The second profile's fields sit 0x23 bytes after the first profile's, so for
            // profileNum 1 tCKmin is read from 0xBA + 0x23 = 0xDD.
            Byte profileOffset = (Byte)(profileNum * 0x23);

            profile.RawRevision = revision;
            profile.SetProfileValue(XmpProfileSettings.ProfileRevision, GetProfileRevision(revision));

            // The first profile always uses bytes 0xB4/0xB5. The second profile uses 0xB6/0xB7
            // from revision 1.1 on, but at revision 1.0 it shares the first profile's pair.
            if (profileNum == 0 || revision > REVISION_BYTE_1_0)
            {
                smb.ByteRead(memoryStick, (Byte)(OFFSET_MTB_DIVIDEND + profileNum * 2), out val);
                profile.MediumTimebaseDividend = val;
                smb.ByteRead(memoryStick, (Byte)(OFFSET_MTB_DIVISOR + profileNum * 2), out val);
                profile.MediumTimebaseDivisor = val;

            }
            else
            {
                smb.ByteRead(memoryStick, OFFSET_MTB_DIVIDEND, out val);
                profile.MediumTimebaseDividend = val;
                smb.ByteRead(memoryStick, OFFSET_MTB_DIVISOR, out val);
                profile.MediumTimebaseDivisor = val;
            }
            
            // This is taken only after both timebase bytes are stored, because every timing below
            // is a raw count scaled by it.
            mtb = profile.MediumTimebase;

            smb.ByteRead(memoryStick, (Byte)(OFFSET_VDD_VOLTAGE + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.MemoryVoltage, GetModuleVoltage(val));

            //key XMP values
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTCK + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tCKmin, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTAA + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tAA, (float)(val * mtb));
            // The supported-CAS field is a 16-bit word starting at 0xBC, which is why the next
            // offset skips 0xBD. It is kept as flags and not scaled.
            smb.WordRead(memoryStick, (Byte)(OFFSET_SUPPORTEDCAS + profileOffset), out val16);
            profile.SupportedCL = (XmpCasSupported)val16;
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTCWL + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tCWL, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRP + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tRP, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRCD + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tRCD, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTWR + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tWRmin, (float)(val * mtb));
            // tRAS and tRC share byte 0xC2: its low nibble forms the top of tRAS and its high
            // nibble the top of tRC, each giving a 12-bit count. With 0xC2 = 0x21 and 0xC3 = 0x2C,
            // tRAS is 0x12C = 300 timebase units, and the same 0x21 with 0xC4 = 0x50 gives tRC =
            // 0x250.
            smb.ByteRead(memoryStick, (Byte)(OFFSET_UNIBBLE_TRAS_TRC + profileOffset), out upper);
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRAS + profileOffset), out val);
            val16 = (UInt16)(((upper & 0x0F) << 8) | val);
            profile.SetProfileValue(XmpProfileSettings.tRASmin, (float)(val16 * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRC + profileOffset), out val);
            val16 = (UInt16)(((upper & 0xF0) << 4) | val);
            profile.SetProfileValue(XmpProfileSettings.tRC, (float)(val16 * mtb));
            // tREFI and tRFC are full 16-bit words, so the fields after them start two bytes
            // later, at 0xC7 and 0xC9.
            smb.WordRead(memoryStick, (Byte)(OFFSET_MAXTREFI + profileOffset), out val16);
            profile.SetProfileValue(XmpProfileSettings.tREFI, (float)(val16 * mtb));
            smb.WordRead(memoryStick, (Byte)(OFFSET_MINTRFC + profileOffset), out val16);
            profile.SetProfileValue(XmpProfileSettings.tRFC, (float)(val16 * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRTP + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tRTP, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTRRD + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tRRD, (float)(val * mtb));
            // tFAW takes only the low nibble of 0xCB as its upper four bits.
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTFAW_UN + profileOffset), out upper);
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTFAW + profileOffset), out val);
            val16 = (UInt16)(((upper & 0x0F) << 8) | val);
            profile.SetProfileValue(XmpProfileSettings.tFAW, (float)(val16 * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_MINTWTR + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.tWTR, (float)(val * mtb));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_PULLIN_WRRW + profileOffset), out val);
            // The upper nibble of 0xCE holds the read-to-write setting and the lower nibble the
            // write-to-read setting. Only the lower nibble of 0xCF is used.
            profile.SetProfileValue(XmpProfileSettings.ReadToWriteCmdOptimizations, (XmpReadWriteOptimizations)(Byte)((val & 0xf0) >> 4));
            profile.SetProfileValue(XmpProfileSettings.WriteToReadCmdOptimizations, (XmpReadWriteOptimizations)(Byte)(val & 0xf));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_PULLIN_BTB + profileOffset), out val);
            profile.SetProfileValue(XmpProfileSettings.BackToBackCmdOptimizations, (XmpReadWriteOptimizations)(Byte)(val & 0xF));
            smb.ByteRead(memoryStick, (Byte)(OFFSET_CMDRATE + profileOffset), out val);
            // The command rate is scaled by the timebase like the timings and then truncated to a
            // byte.
            profile.SetProfileValue(XmpProfileSettings.CPC, (Byte)(val * mtb));

            // Revision bytes compare numerically, so 0x12 and 0x13 read the controller voltage at
            // 0xD2, while 0x10 and 0x11 do not set that value here.
            if (revision >= REVISION_BYTE_1_2)
            {
                smb.ByteRead(memoryStick, (Byte)(OFFSET_MEMCTRL_VOLTAGE + profileOffset), out val);
                profile.SetProfileValue(XmpProfileSettings.MemoryControllerVoltage, GetModuleVoltage(val));
            }
            return profile;
        }
    }
}
