/*
 * Serializable type with a parameterless constructor and one auto-implemented string property.
 */
using System;

namespace Intel.Utilities
{
    [Serializable]
    public class FakeClass
    {
        public FakeClass()
        {
        }

        public string FakeString
        {
            get;
            set;
        }
    }

}
