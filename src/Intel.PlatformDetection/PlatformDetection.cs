/*
 * Detects hardware once per process and serves every answer from static fields. Each public member
 * first calls CachePlatformDetection, which runs the Cache* steps under a lock. CachePlatformID
 * scans WMI PnP entities for a PCI device whose ID appears in the device tables, and
 * CachePlatformType and CacheProcessorType then map that ID to enums, so they must run after it.
 * The memory and CPU strings come from WMI, the motherboard string from SMBIOS, and the graphics
 * flag from a second PnP scan. Results never refresh, because the cached flag is set even after a
 * failed run.
 */
using System;
using System.Management;
using System.Collections.Generic;


namespace Intel.PlatformDetection
{
    public class PlatformDetection : IPlatformDetection
    {
        /// <summary>
        /// Shared cache written only inside CachePlatformDetection; these initial values are what
        /// callers see when detection finds no matching device.
        /// </summary>
        static Platform _Platform = Platform.Unknown;
        static ProcessorType _Processor = ProcessorType.Unknown;
        static bool _Cached = false;
        /// <summary>
        /// PCI device ID of the first recognised device found by CachePlatformID; 0 means none
        /// matched and makes GetPlatformString return "Unknown".
        /// </summary>
        static ushort _PlatformID = 0;
        static bool _igfxPresent = false;

        /// <summary>
        /// Guards the one-time run so concurrent first callers cannot both execute the WMI and
        /// SMBIOS queries or see half-written fields.
        /// </summary>
        static object _CacheLock = new object();

        static string _MbString = "Unknown";
        static string _CpuString = "Unknown";
        static string _MemString = "Unknown";

        /// <summary>
        /// Device ID tables grouped by the family named in each field; membership of _PlatformID in
        /// a table decides both the Platform and the ProcessorType.
        /// </summary>
        static ushort[] _Dev_Bloomfield = { 0x3400, 0x3401, 0x3402, 0x3403, 0x3404, 0x3405, 0x3406, 0x3407, 0x3408, 0x3409, 0x340a, 0x340b, 0x340c, 0x340d, 0x340e, 0x340f };

        static ushort[] _Dev_LynnfieldClarksfield = { 0xD150, 0xD151, 0xD152, 0xD153, 0xD154, 0xD155, 0xD156, 0xd157, 0xd158, 0xd159, 0xd15A, 0xd15b, 0xd15c, 0xd15d, 0xd15e, 0xd15f };

        static ushort[] _Dev_Clarkdale = { 0x0040, 0x0041, 0x0042, 0x0043 };
        static ushort[] _DevSandybridge = { 0x010C };
        static ushort[] _DevSandybridgeDesktop = { 0x100 };
        static ushort[] _DevSandybridgeMobile = { 0x104 };
        static ushort[] _DevSandybridgeHEDT = { 0x108 };
        

        /// <summary>
        /// Builds a new list on every read by concatenating all the tables, giving CachePlatformID
        /// one set of recognised IDs; order does not matter because only Contains is used.
        /// </summary>
        static List<ushort> AllDevIDs
        {
            get
            {
                List<ushort> newList = new List<ushort>();

                newList.AddRange(_Dev_Bloomfield);
                newList.AddRange(_Dev_LynnfieldClarksfield);
                newList.AddRange(_Dev_Clarkdale);
                newList.AddRange(_DevSandybridge);
                newList.AddRange(_DevSandybridgeDesktop);
                newList.AddRange(_DevSandybridgeMobile);
                newList.AddRange(_DevSandybridgeHEDT);

                return newList;
            }
        }

        /// <summary>
        /// Set only for IDs in the mobile, desktop or HEDT tables; an ID from _DevSandybridge
        /// leaves it Unknown, so both IsSandybridge properties return false for that ID.
        /// </summary>
        static PlatformType _PlatformType = PlatformType.Unknown;

        private enum PlatformType
        {
            Unknown = 0,
            Mobile = 1,
            Desktop = 2,
            HEDT = 3
        }


        /// <summary>
        /// Caches the Platform Detection.  Should be ran only once.
        /// </summary>
        static void CachePlatformDetection()
        {
            // The lock plus the _Cached check make the body run at most once; every later call
            // just takes the lock and returns.
            lock (_CacheLock)
            {
                if (!_Cached)
                {
                    try
                    {
                        // Order matters: CachePlatformType and CacheProcessorType read
                        // _PlatformID, so they must follow CachePlatformID. A throw in any step
                        // skips all later steps, so the graphics flag then stays false.
                        CachePlatformID();
                        CachePlatformType();
                        CacheProcessorType();
                        CacheMotherboardString();
                        CacheCPUString();
                        CacheMemString();
                        CacheIntegratedGraphicsPresence();
                    }
                    catch
                    {
                        // On any failure the strings revert to "Unknown" and the ID to 0, but
                        // _Platform and _Processor keep whatever earlier steps set. _Cached is
                        // still set below, so the failure is not retried.
                        _MbString = "Unknown";
                        _MemString = "Unknown";
                        _CpuString = "Unknown";
                        _PlatformID = 0;
                    }

                    _Cached = true;
                }

            }
        }

        /// <summary>
        /// Builds one segment per memory module, "BankLabel:DeviceLocator:Capacity:wDataWidth|".
        /// For example, labels "BANK 0" and "DIMM1", capacity 4294967296 and width 64 give "BANK
        /// 0:DIMM1:4294967296:w64|". A missing property is skipped, but the later separators
        /// remain, so a missing BankLabel yields ":DIMM1:...". A module that throws is skipped.
        /// </summary>
        static void CacheMemString()
        {
            using (ManagementClass WmiMemoryInfo = new ManagementClass("Win32_PhysicalMemory"))
            {
                string memString = null;
                string memStringUnit = null;
                object unitProperty = null;

                foreach (ManagementObject BankScanner in WmiMemoryInfo.GetInstances())
                {
                    try
                    {
                        // Reset per module; appending to a null string with += yields just the
                        // appended text, so the first present property needs no special case.
                        memStringUnit = null;

                        unitProperty = BankScanner["BankLabel"];
                        if (unitProperty != null)
                        {
                            memStringUnit += Convert.ToString(unitProperty);
                        }
                        unitProperty = BankScanner["DeviceLocator"];
                        if (unitProperty != null)
                        {
                            memStringUnit += ":" + Convert.ToString(unitProperty);
                        }
                        unitProperty = BankScanner["Capacity"];
                        if (unitProperty != null)
                        {
                            memStringUnit += ":" + Convert.ToString(unitProperty);
                        }
                        unitProperty = BankScanner["DataWidth"];
                        if (unitProperty != null)
                        {
                            memStringUnit += ":w" + Convert.ToString(unitProperty);
                        }
                        // Every segment, including the last, ends with "|".
                        if (memStringUnit != null) memString += memStringUnit + "|";
                    }
                    catch { }
                }
                // If no module produced any text, the previous value, normally "Unknown", is kept.
                if (memString != null) _MemString = memString;
            }
        }

        /// <summary>
        /// Groups processors by their "Name Caption" text and counts duplicates, producing for
        /// example "X Y x2" for two identical sockets, or "A B x1; C D x1" for two different ones;
        /// groups keep first-seen order.
        /// </summary>
        static void CacheCPUString()
        {
            List<String> subStringList = new List<string>();
            List<int> subStringCount = new List<int>();
            String subString;
            using (ManagementClass WmiCPUInfo = new ManagementClass("Win32_Processor"))
            {
                foreach (ManagementObject CPU in WmiCPUInfo.GetInstances())
                {
                    // A null Name or Caption throws here, which ends the whole caching sequence
                    // through the catch in CachePlatformDetection.
                    string name = CPU["Name"].ToString();
                    string caption = CPU["Caption"].ToString();
                    bool firstTime = false;
                    subString = (name).ToString() + " " + (caption).ToString();
                    for (int i = 0; i < subStringList.Count; i++)
                    {
                        // firstTime is set when this text was already seen; its count is increased
                        // instead of a new entry being added.
                        if (subStringList[i].Equals(subString))
                        {
                            firstTime = true;
                            subStringCount[i]++;
                        }
                    }
                    if (!firstTime)
                    {
                        subStringList.Add(subString);
                        subStringCount.Add(1);
                    }
                }
            }

            // Reset to empty before building, so a machine reporting no processors yields "", not
            // "Unknown".
            _CpuString = "";

            for (int i = 0; i < subStringList.Count; i++)
            {
                if (i != 0) _CpuString += "; ";
                _CpuString += subStringList[i];
                _CpuString += " x" + subStringCount[i];
            }
        }

        /// <summary>
        /// Scans PnP hardware IDs of the form PCI\VEN_8086&amp;...&amp;CC_xxxx for a class-code
        /// token. The first two hex digits of that token are the PCI base class, and 03 is the
        /// display-controller class in the PCI standard. For example, "CC_030000" gives "03", which
        /// is 3, so the flag is set and the scan returns at once. "CC_0600" gives 6, and the break
        /// moves on to the next hardware ID.
        /// </summary>
        static void CacheIntegratedGraphicsPresence() 
        {
            List<ushort> devids = AllDevIDs;
            ConnectionOptions Conn = new ConnectionOptions();
            ManagementScope Scope = new ManagementScope("\\root\\cimv2", Conn);
            ObjectQuery oQuery = new ObjectQuery("Select * from Win32_PnPEntity");

            using (var searcher = new ManagementObjectSearcher(Scope, oQuery))
            {
            ManagementObjectCollection Coll = searcher.Get();

            foreach (ManagementObject oReturn in Coll)
            {
                string[] hardwareIDs = (string[])oReturn["HardwareID"];	// Set if valid PNP Device
                if (hardwareIDs != null)
                {
                    foreach (string sHardwareID in hardwareIDs)
                    {

                        string[] hardwareIDTokens = sHardwareID.Split('\\');
                        string[] subTokens = null;

                        // Only PCI hardware IDs whose first &-separated token is VEN_8086 are
                        // examined; all others are ignored.
                        if ((hardwareIDTokens.Length > 0) && (hardwareIDTokens[0] == "PCI"))
                        {
                            subTokens = hardwareIDTokens[1].Split('&');

                            if ((subTokens.Length >= 2) && (subTokens[0] == "VEN_8086"))
                            {
                                for (int i = 0; i < subTokens.Length; i++)
                                {
                                    string[] classInfo = subTokens[i].Split('_');

                                    if ((classInfo.Length >= 2) && (classInfo[0] == "CC"))
                                    {
                                        UInt32 pciClass = Convert.ToUInt32(classInfo[1].Substring(0, 2), 16);
                                        if (pciClass != 0x3)
                                            break;

                                        _igfxPresent = true;
                                        return;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            }

        }

        /// <summary>
        /// Figure out what device the User has installed in the system
        /// </summary>
        static void CachePlatformID()
        {
            // Parses each PnP DeviceID such as "PCI\VEN_8086&DEV_0104&SUBSYS_...\...": the second
            // backslash segment splits on '&', and "DEV_0104" splits on '_' to give hex "0104",
            // which is 0x104. The first device in enumeration order whose ID is in AllDevIDs wins;
            // with no match, _PlatformID becomes 0.
            List<ushort> devids = AllDevIDs;
            ConnectionOptions Conn = new ConnectionOptions();
            ManagementScope Scope = new ManagementScope("\\root\\cimv2", Conn);

            ObjectQuery oQuery = new ObjectQuery("Select * from Win32_PnPEntity");


            using (var searcher = new ManagementObjectSearcher(Scope, oQuery))
            {
            ManagementObjectCollection Coll = searcher.Get();

            ushort devid = 0;

            foreach (ManagementObject oReturn in Coll)
            {
                // returns PCI\\VEN_8086
                string DeviceId = (string)oReturn["DeviceID"];

                string[] DeviceIdTokens = DeviceId.Split('\\');
                string[] subTokens = null;

                ushort id = 0;

                if ((DeviceIdTokens.Length > 0) && (DeviceIdTokens[0] == "PCI"))
                {
                    subTokens = DeviceIdTokens[1].Split('&');

                    if ((subTokens.Length >= 2) && (subTokens[0] == "VEN_8086"))
                    {
                        // A non-hex or missing DEV part throws here, which aborts the caching
                        // sequence.
                        id = Convert.ToUInt16(subTokens[1].Split('_')[1], 16);

                        if (devids.Contains(id))
                        {
                            devid = id;
                            break;
                        }
                    }

                }
            }

            _PlatformID = devid;
            }

        }

        /// <summary>
        /// Maps _PlatformID to a Platform. The Bloomfield, Lynnfield/Clarksfield and Clarkdale
        /// tables all give Nehalem, and the four Sandy Bridge tables give Sandybridge, where only
        /// the mobile, desktop and HEDT tables also set _PlatformType. An ID of 0 leaves every
        /// field at its default.
        /// </summary>
        static void CachePlatformType()
        {
            ushort platformId = _PlatformID;

            if (platformId != 0)
            {
                if (new List<ushort>(_Dev_Bloomfield).Contains(platformId))
                {
                    _Platform = Platform.Nehalem;
                    return;
                }
                else if (new List<ushort>(_Dev_LynnfieldClarksfield).Contains(platformId))
                {
                    _Platform = Platform.Nehalem;
                    return;
                }
                else if (new List<ushort>(_Dev_Clarkdale).Contains(platformId))
                {
                    _Platform = Platform.Nehalem;
                    return;
                }
                else if (new List<ushort>(_DevSandybridge).Contains(platformId))
                {
                    _Platform = Platform.Sandybridge;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeMobile).Contains(platformId))
                {
                    _Platform = Platform.Sandybridge;
                    _PlatformType = PlatformType.Mobile;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeDesktop).Contains(platformId))
                {
                    _Platform = Platform.Sandybridge;
                    _PlatformType = PlatformType.Desktop;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeHEDT).Contains(platformId))
                {
                    _Platform = Platform.Sandybridge;
                    _PlatformType = PlatformType.HEDT;
                    return;
                }


            }
        }

        /// <summary>
        /// Parallel mapping of _PlatformID to ProcessorType; every Sandy Bridge table gives the
        /// same ProcessorType.Sandybridge, so the sub-kind lives only in _PlatformType.
        /// </summary>
        static void CacheProcessorType()
        {
            ushort platformId = _PlatformID;

            if (platformId != 0)
            {
                if (new List<ushort>(_Dev_Bloomfield).Contains(platformId))
                {
                    _Processor = ProcessorType.Bloomfield;
                    return;
                }
                else if (new List<ushort>(_Dev_LynnfieldClarksfield).Contains(platformId))
                {
                    _Processor = ProcessorType.LynnfieldClarkfield;
                    return;
                }
                else if (new List<ushort>(_Dev_Clarkdale).Contains(platformId))
                {
                    _Processor = ProcessorType.Clarkdale;
                    return;
                }
                else if (new List<ushort>(_DevSandybridge).Contains(platformId))
                {
                    _Processor = ProcessorType.Sandybridge;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeMobile).Contains(platformId))
                {
                    _Processor = ProcessorType.Sandybridge;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeDesktop).Contains(platformId))
                {
                    _Processor = ProcessorType.Sandybridge;
                    return;
                }
                else if (new List<ushort>(_DevSandybridgeHEDT).Contains(platformId))
                {
                    _Processor = ProcessorType.Sandybridge;
                    return;
                }


            }


        }

        /// <summary>
        /// Takes the Product string of the first SMBIOS base-board structure. Exceptions are caught
        /// here, for example when SmbiosData finds no table, so a failure leaves "Unknown" without
        /// stopping the remaining caching steps.
        /// </summary>
        static void CacheMotherboardString()
        {
            string retVal = "Unknown";

            try
            {
                SmbiosData sData = new SmbiosData();
                List<SmbiosTypeData> list = new List<SmbiosTypeData>();
                list = sData.GetStructureList((byte)SmbiosType.BASE_BOARD_TYPE);
                if (list.Count > 0)
                {
                    retVal = ((SmbiosType2)list[0]).Product;
                }
            }
            catch { }

            _MbString = retVal;
        }

        #region IPlatformDetection Methods

        /// <summary>
        /// Returns true exactly when the platform is Nehalem or Sandybridge and the processor is
        /// one of the listed kinds; an unmatched ID leaves both Unknown and gives false.
        /// </summary>
        public bool IsXtuSupported()
        {
            CachePlatformDetection();

            switch (_Platform)
            {
                case Platform.Nehalem:
                case Platform.Sandybridge:
                    switch (_Processor)
                    {
                        case ProcessorType.Sandybridge:
                            return true;

                        case ProcessorType.Bloomfield:
                        case ProcessorType.LynnfieldClarkfield:
                        case ProcessorType.Gulftown:
                        case ProcessorType.Clarkdale:
                            return true;

                        default:
                            return false;

                    }
                default:
                    return false;

            }


        }


        /// <summary>
        /// True only for an ID from the desktop table; see _PlatformType for why the generic Sandy
        /// Bridge entry gives false.
        /// </summary>
        public bool IsSandybridgeDesktop
        {
            get
            {
                CachePlatformDetection();
                return (_Platform == Platform.Sandybridge && _PlatformType == PlatformType.Desktop) ? true : false;
            }
        }

        public bool IsSandybridgeMobile
        {
            get
            {
                CachePlatformDetection();
                return (_Platform == Platform.Sandybridge && _PlatformType == PlatformType.Mobile) ? true : false;
            }
        }



        public Platform GetPlatformType()
        {
            CachePlatformDetection();
            return _Platform;
        }

        public ProcessorType GetProcessorType()
        {
            CachePlatformDetection();
            return _Processor;
        }

        public string GetMemoryString()
        {
            CachePlatformDetection();
            return _MemString;
        }

        /// <summary>
        /// Formats the ID as lowercase hex without leading zeros through the int overload, so
        /// 0x0104 gives "104" and 0x340a gives "340a"; 0 gives "Unknown".
        /// </summary>
        public string GetPlatformString()
        {
            string retVal = "Unknown";

            CachePlatformDetection();
            if (_PlatformID != 0)
            {
                retVal = Convert.ToString(_PlatformID, 16);
            }

            return retVal;
        }

        public string GetMotherboardString()
        {
            CachePlatformDetection();
            return _MbString;
        }

        public string GetCpuString()
        {
            CachePlatformDetection();
            return _CpuString;
        }

        #endregion

        /// <summary>
        /// False both when no display-class device was found and when an earlier caching step threw
        /// before the scan ran.
        /// </summary>
        public bool IsIntegratedGraphicsPresent()
        {
            CachePlatformDetection();
            return _igfxPresent;
        }
    }
}
