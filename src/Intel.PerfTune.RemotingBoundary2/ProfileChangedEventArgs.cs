using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The profile chosen by the profile manager changed; null means none.
    /// </summary>
    [Serializable]
    public class ProfileChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Either identifier may be null: no profile was chosen before, or none is now.
        /// </summary>
        public ProfileChangedEventArgs(ProfileID oldProfileId, ProfileID newProfileId)
        {
            OldProfileID = oldProfileId;
            NewProfileID = newProfileId;
        }

        public ProfileID OldProfileID { get; private set; }

        public ProfileID NewProfileID { get; private set; }
    }
}
