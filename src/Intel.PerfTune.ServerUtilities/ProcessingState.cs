/*
 * States are numbered from 1, so the default value 0 names none of them.
 */
using System.Xml.Serialization;


namespace Intel.PerfTune.ServerUtilities
{
    public enum ProcessingState
    {
        Started = 0x01,
        Stopped = 0x02,
        Paused = 0x03
    }
}
