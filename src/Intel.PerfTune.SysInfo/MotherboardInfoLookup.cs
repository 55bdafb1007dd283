/*
 * Reads the SMBIOS base board structures once, in the static constructor, and exposes getters for
 * the asset tag, manufacturer, product, serial number and version of the first board found. If no
 * base board structure exists, every getter stays null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Intel.Utilities.Smbios;

namespace Intel.PerfTune.SysInfo
{
	static internal class MotherboardInfoLookup
	{
		static List<SmbiosTypeData> smbiosDataList;
		static public Func<string> AssetTagFunc {get; private set;}
		static public Func<string> MakerFunc {get; private set;}
		static public Func<string> ModelFunc {get; private set;}
		static public Func<string> SerialFunc {get; private set;}
		static public Func<string> VersionFunc {get; private set;}

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static MotherboardInfoLookup()
		{
			SmbiosData data = new SmbiosData();
			smbiosDataList = data.GetStructureList((byte)SmbiosType.BASE_BOARD_TYPE);
			if (smbiosDataList.Count > 0)
			{
				// The getters read the cached first entry on each call, cast to the base board
				// structure type.
				AssetTagFunc = () => {return ((SmbiosType2)smbiosDataList[0]).AssetTag;};
				MakerFunc = () => {return ((SmbiosType2)smbiosDataList[0]).Manufacturer;};
				ModelFunc = () => {return ((SmbiosType2)smbiosDataList[0]).Product;};
				SerialFunc = () => {return ((SmbiosType2)smbiosDataList[0]).SerialNumber;};
				VersionFunc = () => {return ((SmbiosType2)smbiosDataList[0]).Version;};
			}
		}
	}

}
