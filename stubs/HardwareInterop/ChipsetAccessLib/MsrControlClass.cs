// Stand-in for ChipsetAccessLib.MsrControlClass (COM interop, Intel chipset access library): MSR and CPUID
// access to the simulated Core i7-2600K described in stubs/platform.xml.
using System;
using HardwareInterop;

namespace ChipsetAccessLib
{
    public class MsrControlClass
    {
        public void MsrReadRaw(uint Address, out ulong Value)
        {
            Value = ProcessorState.Instance.Read(Address);
        }

        public void MsrWriteRaw(uint Address, ulong Value)
        {
            ProcessorState.Instance.Write(Address, Value);
        }

        /// <summary>
        /// Replaces the AND-mask bits of the MSR with the OR-mask bits; a non-zero LockBit asks for the
        /// register's lock bit to be honoured (a locked register refuses the write).
        /// </summary>
        public void MsrReadModifyWriteRaw(uint Address, ulong AndMask, ulong OrMask, uint LockBit)
        {
            ProcessorState.Instance.ReadModifyWrite(Address, AndMask, OrMask, LockBit != 0);
        }

        /// <summary>CPUID: EAX, EBX, ECX, EDX of the leaf as four UInt32.</summary>
        public void ReadCpuInfo(uint InfoType, out Array CpuInfo)
        {
            CpuInfo = ProcessorState.Instance.Cpuid(InfoType);
        }
    }
}
