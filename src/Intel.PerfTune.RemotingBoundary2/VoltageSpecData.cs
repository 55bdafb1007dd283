/*
 * A serializable auto-tune voltage specification choice: a settable identifier plus metadata.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class VoltageSpecData : IVoltageSpecification
    {
        public VoltageSpecID ID { get; set; }

        public IDictionary<string, string> Metadata { get; set; }
    }
}
