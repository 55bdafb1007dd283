#!/bin/sh
# Stand-in for the Windows hardware registry keys HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\<n>, one per
# logical processor, which CpuInfo.GetNumCpus counts. Mono keeps HKEY_LOCAL_MACHINE as a folder tree:
# $MONO_REGISTRY_PATH/LocalMachine, by default /etc/mono/registry/LocalMachine, one folder per key (lower case),
# a key's values in its values.xml. This writes the simulated processor of platform.xml (Win32_Processor) there.
# Usage: sh stubs/registry.sh   (needs write access to the registry folder; run again after changing platform.xml)
set -e
platform="${PERFTUNE_PLATFORM:-$(dirname "$0")/platform.xml}"
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/hardware/description/system/centralprocessor"

processor=$(sed -n '/<class name="Win32_Processor">/,/<\/class>/p' "$platform")
value() { printf '%s\n' "$processor" | sed -n "s|.*<$1>\(.*\)</$1>.*|\1|p" | head -n 1 | sed 's/&/\&amp;/g; s/</\&lt;/g'; }
threads=$(value NumberOfLogicalProcessors)
[ -n "$threads" ] || { echo "registry.sh: no Win32_Processor in $platform" >&2; exit 1; }

rm -rf "$key"
n=0
while [ "$n" -lt "$threads" ]; do
	mkdir -p "$key/$n"
	cat > "$key/$n/values.xml" <<VALUES
<values>
<value name="~MHz" type="int">$(value MaxClockSpeed)</value>
<value name="Identifier" type="string">$(value Caption)</value>
<value name="ProcessorNameString" type="string">$(value Name)</value>
<value name="VendorIdentifier" type="string">$(value Manufacturer)</value>
</values>
VALUES
	n=$((n + 1))
done
echo "registry.sh: $threads processors under $key"
