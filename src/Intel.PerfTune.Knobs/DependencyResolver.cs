/*
 * Signature for routines that rewrite knob data inside a State passed by reference.
 */
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public delegate void DependencyResolver(ref State state);
}
