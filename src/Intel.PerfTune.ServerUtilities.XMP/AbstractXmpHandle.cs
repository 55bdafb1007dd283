/*
 * Reads the XMP profile-enable byte from one memory module over SMBus and returns a map that
 * always holds both profile keys. Each enabled slot is filled by the subclass's revision-specific
 * ReadProfile. The recommended channel setting packed in the same byte is then stored into each
 * profile that was read, and a slot left null means that profile was not read.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.ServerUtilities.XMP;

namespace Intel.PerfTune.ServerUtilities.XMP
{
    internal abstract class AbstractXmpHandle : IXmpHandle
    {
        /// <summary>
        /// Implementations read profile index 0 or 1 from the given module and must return a
        /// non-null profile, because the caller sets values on the result straight away.
        /// </summary>
        protected abstract XmpProfile ReadProfile(ISmbusControl smb, Byte profileNum, Byte revision, Byte memoryStick);

        public Dictionary<XmpSelection, IXmpProfile> ReadXmpProfiles(ISmbusControl smb, Byte rev, Byte memoryStick)
        {
            Dictionary<XmpSelection, IXmpProfile> profiles = new Dictionary<XmpSelection, IXmpProfile>();
            Byte profile = 0x00;
            XmpProfile profileData = null;

            smb.ByteRead(memoryStick, 0xB2, out profile);

            // Both keys are added up front, so callers can index either selection without a
            // missing-key exception.
            profiles.Add(XmpSelection.Profile1, null);
            profiles.Add(XmpSelection.Profile2, null);

            // Bits 0-1 of byte 0xB2 are the enable flags, and when both are clear both profiles
            // are still read but marked unsupported. Bits 2-3 and 4-5 hold the channel setting for
            // the first and second profile, so 0x1B gives 2 and 1.
            if ((profile & 0x03) == 0x00)
            {
                // Reservd values - Both profiles are enabled
                profileData = ReadProfile(smb, 0, rev, memoryStick);
                profiles[XmpSelection.Profile1] = profileData;
                profileData.SetProfileValue(XmpProfileSettings.RecommendedChannelConfig, (Byte)((profile & 0x0C) >> 2));
                profileData.IsUnsupportedProfile = true;

                profileData = ReadProfile(smb, 1, rev, memoryStick);
                profiles[XmpSelection.Profile2] = profileData;
                profileData.SetProfileValue(XmpProfileSettings.RecommendedChannelConfig, (Byte)((profile & 0x30) >> 4));
                profileData.IsUnsupportedProfile = true;
            }
            else
            {
                // only one profile is enabled
                profileData = ReadProfile(smb, 0, rev, memoryStick);
                profiles[XmpSelection.Profile1] = profileData;
                profileData.SetProfileValue(XmpProfileSettings.RecommendedChannelConfig, (Byte)((profile & 0x0C) >> 2));

                // The second profile is read only when bit 1 is set, so 0x01 leaves it null while
                // 0x02 and 0x03 fill both slots.
                if ((profile & 0x02) == 0x02)
                {
                    // two profiles are enabled.
                    profileData = ReadProfile(smb, 1, rev, memoryStick);
                    profiles[XmpSelection.Profile2] = profileData;
                    profileData.SetProfileValue(XmpProfileSettings.RecommendedChannelConfig, (Byte)((profile & 0x30) >> 4));
                }
            }

            return profiles;
        }

        protected AbstractXmpHandle()
        {
        }
    }
}
