/*
 * Contract for reading and writing model-specific registers, by enum code or by raw address, plus
 * CPU info queries and the processor family.
 */
using System;



namespace Intel.PerfTune.ServerUtilities
{
    public interface IMsrWrapper
    {
        bool ReadMsr(MsrAddressCodeEnum msrId, out ulong value);
        bool ReadMsr(uint msrId, out ulong value);
        void ReadCpuInfo( uint infoType, out Array cpuInfoData );
        /// <summary>
        /// Applies the AND mask, then the OR mask, to the register's current value.
        /// </summary>
        bool ReadModifyWrite(MsrAddressCodeEnum msrId, ulong andMask, ulong maskOr);
        bool ReadModifyWrite(uint msrId, ulong andMask, ulong markOr);
        void WriteMsr(uint msrId, ulong value);

        ProcessorFamily ProcessorFamily { get; }
    }
}
