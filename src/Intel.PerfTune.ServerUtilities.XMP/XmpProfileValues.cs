/*
 * Serializable holder that pairs a profile value with a platform value, each stored as an
 * IValueTypePair.
 */
namespace Intel.PerfTune.ServerUtilities.XMP
{
    using System;
    using Utilities;

    [Serializable]
    public class XmpProfileValues
    {
        #region Public Properties

        public IValueTypePair Profile;
        public IValueTypePair Platform;

        #endregion Public Properties
    }
}
