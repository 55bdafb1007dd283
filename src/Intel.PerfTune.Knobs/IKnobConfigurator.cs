/*
 * Contract for a source that is set up once with Init and then returns a KnobConfiguration per
 * KnobID.
 */
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public interface IKnobConfigurator
    {
        void Init();
        KnobConfiguration GetConfiguration(KnobID id);
    }
}
