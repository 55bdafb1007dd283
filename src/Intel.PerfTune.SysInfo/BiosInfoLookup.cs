/*
 * Reads the SMBIOS BIOS structures once, in the static constructor, and exposes getters for the
 * release date, ROM size, vendor and version of the first one. When no BIOS structure is found,
 * the getters stay null; FuncValue turns a null getter into a null display value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.Utilities.Smbios;

namespace Intel.PerfTune.SysInfo
{
	static internal class BiosInfoLookup
	{
		static List<SmbiosTypeData> smbiosDataList;
		static public Func<string> ReleaseDateFunc {get; private set;}
		static public Func<string> RomSizeFunc {get; private set;}
		static public Func<string> VendorFunc {get; private set;}
		static public Func<string> VersionFunc {get; private set;}

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static BiosInfoLookup()
		{
			SmbiosData data = new SmbiosData();
			smbiosDataList = data.GetStructureList((byte)SmbiosType.BIOS_TYPE);
			if (smbiosDataList.Count > 0)
			{
				// Each getter reads the cached list at call time and casts its first entry to the
				// BIOS structure type.
				ReleaseDateFunc = () => {return ((SmbiosType0)smbiosDataList[0]).BiosReleaseDate;};
				RomSizeFunc = () => {return ((SmbiosType0)smbiosDataList[0]).Size.ToString(CultureInfo.InvariantCulture);};
				VendorFunc = () => {return ((SmbiosType0)smbiosDataList[0]).BiosVendor;};
				VersionFunc = () => {return ((SmbiosType0)smbiosDataList[0]).BiosVersion;};
			}
		}
	}

}
