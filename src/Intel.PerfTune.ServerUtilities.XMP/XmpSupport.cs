/*
 * Detects XMP memory profiles on up to eight DIMMs over SMBus. It turns the first Profile1 and
 * Profile2 it finds into cycle-based timings with a memory frequency and multiplier for the
 * platform. Init runs the whole sequence once under a lock: it reads raw SPD profiles per slot and
 * compares them across slots. Final profiles are built only when the status flags show XMP present
 * with no failure flag. Status, Profiles and AllowUnsupportedProfiles expose the results, the last
 * loaded from a string value under the local machine registry hive. The reading stages share
 * m_status and OR their flags into it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Intel.Utilities;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.ServerUtilities.Properties;
using Intel.PlatformDetection;

namespace Intel.PerfTune.ServerUtilities.XMP
{
    public class XmpSupport : IXmpSupport
    {
        private const string ALLOWUNSUPPORTED_PROPERTYNAME = "AllowUnsupportedProfiles";
        private const bool ALLOWUNSUPPORTED_DEFAULT_VALUE = false;
        /// <summary>
        /// Set only after a full Init pass, so later Init calls do nothing and m_profiles is never
        /// filled twice (its Add would throw on a repeated key).
        /// </summary>
        private bool m_initialized = false;
        /// <summary>
        /// Maps the XMP revision byte read at SPD offset 179 to the handler that parses that
        /// revision's profiles.
        /// </summary>
        private Dictionary<byte, IXmpHandle> m_hdlRead = new Dictionary<byte, IXmpHandle>();
        /// <summary>
        /// Bit flags: reset to XmpNone when reading starts, ORed by each stage, or overwritten with
        /// XmpInitializationFailure when reading throws.
        /// </summary>
        private XmpStatus m_status;
        /// <summary>
        /// Manual-reset, so once set at the end of reading it stays signalled for any later waiter,
        /// whether reading succeeded or failed.
        /// </summary>
        private ManualResetEvent m_initSynch = new ManualResetEvent(false);
        /// <summary>
        /// Holds at most one entry per selection, each a derived clone built by
        /// _CreateFinalProfiles.
        /// </summary>
        private Dictionary<XmpSelection, IXmpProfile> m_profiles = new Dictionary<XmpSelection, IXmpProfile>();
        private Object m_initLock = new Object();

        //This array must match the order in the XMPProfileBase.Settings enumeration
        private readonly XmpProfileSettings[] m_ClockConversionList = new XmpProfileSettings[]
        {
            XmpProfileSettings.tAA,
            XmpProfileSettings.tCWL,
            XmpProfileSettings.tFAW,
            XmpProfileSettings.tRASmin,
            XmpProfileSettings.tRC,
            XmpProfileSettings.tRCD,
            XmpProfileSettings.tRFC,
            XmpProfileSettings.tRP,
            XmpProfileSettings.tRRD,
            XmpProfileSettings.tRTP,
            XmpProfileSettings.tWTR
        };

        /// <summary>
        /// Initializes a new instance of the XmpSupport class.
        /// </summary>
        public XmpSupport()
        {
            // Only registers handlers; no hardware is touched until Init.
            _InitReadHandlers();
            _InitXmpSettings();
        }

        private void _InitXmpSettings()
        {
        }

        /// <summary>
        /// Revisions 0x10, 0x11 and 0x12 share one XmpHandle1x instance; any other revision is
        /// logged and its DIMM skipped in _ReadRawProfiles.
        /// </summary>
        private void _InitReadHandlers()
        {
            IXmpHandle hdl = null;

            hdl = new XmpHandle1x();
            this.m_hdlRead.Add(0x10, hdl);
            this.m_hdlRead.Add(0x11, hdl);
            this.m_hdlRead.Add(0x12, hdl);
        }

        /// <summary>
        /// Read XMP attributes from SPD <see cref="IXmpSupport.Init"/>
        /// </summary>
        public void Init()
        {
            // The lock plus the flag make Init run once across threads: a second caller blocks
            // until the first finishes, then sees m_initialized and returns.
            lock (m_initLock)
            {
                if (!m_initialized)
                {
                    // Failures inside reading are caught there and recorded in Status, so
                    // m_initialized is still set and a failed detection is not retried.
                    _ReadXmpDataProc();
                    this.AllowUnsupportedProfiles = _DeserializeAllowUnsupportedProfiles();
                    m_initialized = true;
                }
            }

        }

        /// <summary>
        /// Stores the flag as the string "True" or "False"; if the key cannot be opened, OpenSubKey
        /// returns null, and the resulting exception is caught and logged, so nothing is written.
        /// </summary>
        private void _SerializeAllowUnsupportedProfiles(bool value)
        {
            RegistryKey autokey = null;
            try
            {   
                autokey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\XTUservice", true);
                autokey.SetValue(ALLOWUNSUPPORTED_PROPERTYNAME,
                    value.ToString(),
                    RegistryValueKind.String);
            }
            catch (Exception e)
            {
                ExceptionHandling.Log(EventLogEntryType.Error, Resources.XMP_ErrorSerializingAUP, e, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
            }
            finally
            {
                if (autokey != null)
                {
                    autokey.Close();
                }
            }
        }

        /// <summary>
        /// Returns false when the key is missing (the null key leads to a caught exception), when
        /// the value is absent (default false), or when the stored string is not one
        /// Convert.ToBoolean accepts.
        /// </summary>
        private bool _DeserializeAllowUnsupportedProfiles()
        {
            bool result = false;
            RegistryKey autokey = null;
            try
            {
                autokey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\XTUservice", false);
                result = Convert.ToBoolean(autokey.GetValue(ALLOWUNSUPPORTED_PROPERTYNAME, ALLOWUNSUPPORTED_DEFAULT_VALUE));
            }
            catch (Exception e)
            {
                ExceptionHandling.Log(EventLogEntryType.Information, string.Format(Intel.PerfTune.ServerUtilities.Properties.Resources.XMP_ErrorDeserializingAUP, ALLOWUNSUPPORTED_DEFAULT_VALUE), e, null, ExceptionHandling.DefaultFileName);
                result = false;
            }
            finally
            {
                if (autokey != null)
                {
                    autokey.Close();
                }
            }
            return result;
        }

        private void _ReadXmpDataProc()
        {
            // One profile dictionary per DIMM slot 0-7; a slot stays null when empty, skipped or
            // cleared.
            Dictionary<XmpSelection, IXmpProfile>[] rawProfiles = new Dictionary<XmpSelection, IXmpProfile>[8];
            try
            {
                m_status = XmpStatus.XmpNone;

                _ReadRawProfiles(rawProfiles);

                _CheckMatchingProfiles(rawProfiles);

                // Masking keeps only the five outcome flags, so final profiles are built only when
                // XmpPresent is set and none of the failure flags are; for example
                // XmpPresent|XmpNotMatching fails the test.
                if (XmpStatus.XmpPresent == (this.m_status & (XmpStatus.XmpPresent | XmpStatus.XmpNotRegDIMM | XmpStatus.XmpNotPresent | XmpStatus.XmpNotMatching | XmpStatus.XmpInitializationFailure)))
                {
                    _CreateFinalProfiles(rawProfiles);
                }
            }
            catch (Exception e)
            {
                ExceptionHandling.Log(EventLogEntryType.Error, Resources.XMP_InitializationFailed, e, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
                // Assigned rather than ORed, dropping any flags gathered before the exception.
                m_status = XmpStatus.XmpInitializationFailure;
            }
            finally
            {
                //initialization process finished
                m_initSynch.Set();
            }
        }

        private void _MatchingProfileDerive(XmpProfile profile)
        {
            /// A profile has some settings which are expressed as delays
            /// in nanoseconds while other settings are expressed as number
            /// of memory clock cycles. The delay settings need to be converted
            /// to cycles using the determined clock cycle time (based on processor type).
            ///
            /// Clock calculation derivation
            /// 
            /// Clock cycle time is simply the inverse of frequency. Code that follows uses
            /// tCKmin as minimum cycle time of a memory clock cycle.
            /// 
            /// Memory frequency is simply derived from tCKmin as 2000/tCKmin
            /// This is because the memory is running in 2x mode and hence frequency is
            /// 2x.

            float tckmin = profile.GetProfileValue<float>(XmpProfileSettings.tCKmin);
            float tckclock = tckmin;
            float memMultiplier = 0.0f;
            int freq = 0;

            // tCL and tWR are computed from the nanosecond tAA and tWRmin before _DelayToClocks
            // rewrites tAA into cycles; e.g. tAA 13.125 ns at tCK 1.25 ns gives 10.5, rounded up
            // to tCL 11.
            profile.SetProfileValue<float>(XmpProfileSettings.tCK, tckclock);
            profile.SetProfileValue<float>(XmpProfileSettings.tCL, (float)Math.Ceiling(profile.GetProfileValue<float>(XmpProfileSettings.tAA) / tckclock));
            profile.SetProfileValue<float>(XmpProfileSettings.tWR, (float)Math.Ceiling(profile.GetProfileValue<float>(XmpProfileSettings.tWRmin) / tckclock));

            // Converted values are left unrounded; tWRmin is not in the conversion list, so it
            // stays in nanoseconds.
            _DelayToClocks(profile);

            // For tCK 1.25 ns this gives 1600; for 1.5 ns, 1333.33 rounds to 1333.
            freq = (int)Math.Round((double)(2000f / tckclock));
            // A rounded result of 666 is reported as 667.
            if (freq == 666)
            {
                freq = 667;
            }
            profile.SetProfileValue<float>(XmpProfileSettings.MemoryFrequency, freq);
            profile.SetPlatformValue<float>(XmpProfileSettings.MemoryFrequency, freq);

            float MCLK = 0.0f;
            // Only these three platforms have a base clock here; any other throws before the
            // profile is added to m_profiles, and _ReadXmpDataProc turns that into
            // XmpInitializationFailure.
            Platform platform = IoC.Resolve<IPlatformDetection>().GetPlatformType();
            switch (platform)
            {
                case Platform.HASWELL:
                    MCLK = 100.00f;
                    break;
                case Platform.Sandybridge:
                case Platform.IVYBRIDGE:
                    MCLK = 133.33f;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unexpected platform: {0}", platform));
            };

            // Example: 1600 on Haswell gives 16.0; on Sandybridge or Ivy Bridge, 1600 / 133.33 is
            // about 12.0.
            memMultiplier = freq / MCLK;
            profile.SetProfileValue<float>(XmpProfileSettings.MemoryMultiplier, memMultiplier);
            profile.SetPlatformValue<float>(XmpProfileSettings.MemoryMultiplier, memMultiplier);
        }

        /// <summary>
        /// Divides every setting in m_ClockConversionList by tCK in place, so running it twice on
        /// one profile would divide twice.
        /// </summary>
        private void _DelayToClocks(XmpProfile profile)
        {
            float tck = profile.GetProfileValue<float>(XmpProfileSettings.tCK);
            float value;
            foreach (XmpProfileSettings s in m_ClockConversionList)
            {
                value = profile.GetProfileValue<float>(s);
                profile.SetProfileValue<float>(s, value / tck);
            }
        }

        /// <summary>
        /// The reference pair comes from the first non-null slot dictionary, and while profile1 is
        /// still null each later dictionary replaces both references. A later Profile1 that differs
        /// from the reference is a mismatch; Profile2 is compared only when both the reference and
        /// the slot have one. The first mismatch stops the scan and sets XmpNotMatching.
        /// </summary>
        private void _CheckMatchingProfiles(Dictionary<XmpSelection, IXmpProfile>[] rawProfiles)
        {
            bool matchingProfiles = true;

            IXmpProfile profile1 = null, profile2 = null;
            IXmpProfile tProfile1 = null, tProfile2 = null;

            profile2 = null;
            profile1 = null;
            foreach (Dictionary<XmpSelection, IXmpProfile> profileDictionary in rawProfiles)
            {
                if (profileDictionary != null)
                {
                    if (null == profile1)
                    {
                        //grab profile 1 if it hasn't been yet
                        profileDictionary.TryGetValue(XmpSelection.Profile1, out profile1);
                        //grab profile 2 if it hasn't been yet
                        profileDictionary.TryGetValue(XmpSelection.Profile2, out profile2);
                    }
                    else
                    {
                        //acquire temporary profile objects for comparison
                        profileDictionary.TryGetValue(XmpSelection.Profile1, out tProfile1);
                        // TryGetValue sets the out value to null when the key is missing, so
                        // values from a previous slot never carry into this comparison.
                        profileDictionary.TryGetValue(XmpSelection.Profile2, out tProfile2);

                        //compare profiles if they exist.
                        if ((null != tProfile1 && !(profile1.Equals(tProfile1)))
                            || (null != tProfile2 && null != profile2 && !(profile2.Equals(tProfile2))))
                        {
                            //unmatching profiles found
                            matchingProfiles = false;
                            break;
                        }
                    }
                }
            }

            if (!matchingProfiles)
            {
                //some profiles do not match
                m_status |= XmpStatus.XmpNotMatching;
            }
        }

        /// <summary>
        /// Scans SMBus addresses 0x50 through 0x57, one per slot; DebuggerStepThrough makes the
        /// debugger step over it, including the exceptions raised by empty slots.
        /// </summary>
        [DebuggerStepThrough]
        private void _ReadRawProfiles(Dictionary<XmpSelection, IXmpProfile>[] rawProfiles)
        {
            ISmbusControl smbus = IoC.Resolve<ISmbusControl>();
            for (byte dimm = 0; dimm < 8; dimm++)
            {
                IXmpHandle hdl = null;
                byte xmpSig1 = 0x00;
                ushort xmpSig2 = 0x00;
                byte xmpRev = 0x00;

                //check to see if the dimm is hot.
                try
                {
                    // SPD byte 2 holds the memory type, where 0x0B denotes DDR3.
                    smbus.ByteRead((byte)(0x50 + dimm), 2, out xmpSig1);
                    if (0x0B != xmpSig1)
                    {
                        //dimm is not a DDR3 dimm
                        m_status |= XmpStatus.XmpNotRegDIMM;
                        // Stops the whole scan but keeps dictionaries already read; the flag then
                        // blocks _CreateFinalProfiles.
                        break;
                    }
                }
                catch
                {
                    //no DIMM here, move to next DIMM
                    continue;
                }

                // Outside the try, so a failed read here reaches _ReadXmpDataProc and ends as
                // XmpInitializationFailure.
                smbus.WordRead((byte)(0x50 + dimm), 176, out xmpSig2);
                if (0x4A0C != xmpSig2)
                {
                    // One DIMM without the XMP signature clears every slot already read, so XMP is
                    // treated as absent for the whole set.
                    for (int i = 0; i < rawProfiles.Length; i++)
                    {
                        rawProfiles[i] = null;
                    }
                    m_status |= XmpStatus.XmpNotPresent;
                    return;
                }

                smbus.ByteRead((byte)(0x50 + dimm), 179, out xmpRev);

                if (m_hdlRead.TryGetValue(xmpRev, out hdl))
                {
                    // XmpPresent is set once any slot yields profiles.
                    rawProfiles[dimm] = hdl.ReadXmpProfiles(smbus, xmpRev, (byte)(0x50 + dimm));
                    m_status |= XmpStatus.XmpPresent;
                }
                else
                {
                    // The slot stays null and the scan moves to the next DIMM.
                    ExceptionHandling.Log(EventLogEntryType.Warning, String.Format(Resources.XMP_UnknownProfileRevision, Convert.ToString(xmpRev, 16)));
                    continue;
                }
            }
        }

        /// <summary>
        /// Only the lowest-slot profile for each selection is used; it is cloned so the raw profile
        /// keeps its original values while the clone receives the derived ones.
        /// </summary>
        private void _CreateFinalProfiles(Dictionary<XmpSelection, IXmpProfile>[] rawProfiles)
        {
            IXmpProfile profile = null;

            IList<IXmpProfile> p1 = _GetProfileList(XmpSelection.Profile1, rawProfiles);
            IList<IXmpProfile> p2 = _GetProfileList(XmpSelection.Profile2, rawProfiles);

            //check which slots have profile
            if (p1.Count > 0)
            {
                profile = (IXmpProfile)(p1[0].Clone());

                _MatchingProfileDerive((XmpProfile)profile);

                // Add throws on a repeated key; Init's one-time guard keeps this from running
                // twice.
                m_profiles.Add(XmpSelection.Profile1, profile);

                //check if any of the rev2 profiles include unsupported profiles
                if (profile.IsUnsupportedProfile)
                {
                    m_status |= XmpStatus.XmpUnsupportedProfileFound;
                }

                m_status |= XmpStatus.XmpAvailableProfile1;
            }

            if (p2.Count > 0)
            {
                profile = (IXmpProfile)(p2[0].Clone());

                _MatchingProfileDerive((XmpProfile)profile);

                m_profiles.Add(XmpSelection.Profile2, profile);

                //check if any of the rev2 profiles include unsupported profiles
                if (profile.IsUnsupportedProfile)
                {
                    m_status |= XmpStatus.XmpUnsupportedProfileFound;
                }

                m_status |= XmpStatus.XmpAvailableProfile2;
            }
        }

        /// <summary>
        /// Walks slots in order and keeps non-null entries, so index 0 is the lowest slot; the
        /// returned list is read-only.
        /// </summary>
        private IList<IXmpProfile> _GetProfileList(XmpSelection slot, Dictionary<XmpSelection, IXmpProfile>[] rawProfiles)
        {
            List<IXmpProfile> lst = new List<IXmpProfile>();
            IXmpProfile profile = null;

            foreach (Dictionary<XmpSelection, IXmpProfile> dictionary in rawProfiles)
            {
                if ((null != dictionary) && dictionary.TryGetValue(slot, out profile))
                {
                    if (null != profile)
                    {
                        lst.Add(profile);
                    }
                }
            }

            return lst.AsReadOnly();
        }        

        /// <summary>
        /// Gets XMP support details <see cref="IXmpSupport.Status"/>
        /// </summary>
        public XmpStatus Status
        {
            // Before Init this is the enum's default value.
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Gets detected XMP profiles <see cref="IXmpSupport.Profiles"/>
        /// </summary>
        public IDictionary<XmpSelection, IXmpProfile> Profiles
        {
            get
            {
                // Returns the live dictionary, so callers share it with this instance.
                return m_profiles;
            }
        }

        /// <summary>
        /// Gets/Sets AllowUnsupportedProfiles <see cref="IXmpSupport.AllowUnsupportedProfiles"/>
        /// </summary>
        public bool AllowUnsupportedProfiles
        {
            // Only Init assigns it, from the registry; _SerializeAllowUnsupportedProfiles writes
            // the registry but does not change this property.
            private set;
            get;
        }
    }
}
