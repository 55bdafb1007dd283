/*
 * Three message priorities; a lower number means a higher priority.
 */
namespace Intel.PerfTune.CommonDefs
{
    public enum MessagePriority
    {
        High = 1,
        Normal = 2,
        Low = 3
    }
}
