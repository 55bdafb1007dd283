using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A read-only view of a dictionary, handed to clients by value.
    /// </summary>
    [Serializable]
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Wraps the dictionary rather than copying it; changes to it show through until
        /// serialized.
        /// </summary>
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }
}
