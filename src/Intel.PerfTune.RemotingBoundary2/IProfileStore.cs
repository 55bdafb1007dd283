using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The saved profiles.
    /// </summary>
    public interface IProfileStore
    {
        IDictionary<ProfileID, IProfile> Profiles { get; }

        /// <summary>
        /// The read-only profile of the platform's default values.
        /// </summary>
        IProfile DefaultsProfile { get; }

        /// <summary>
        /// Takes the whole profile; the store keys profiles by their ProfileID.
        /// </summary>
        void Save(IProfile profile);

        void Delete(IProfile profile);
    }
}
