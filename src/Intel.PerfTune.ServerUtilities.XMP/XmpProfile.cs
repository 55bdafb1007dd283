using System;
using System.Collections.Generic;
using Intel.Utilities;

namespace Intel.PerfTune.ServerUtilities.XMP
{
    /// <summary>
    /// One XMP profile read from a memory module's SPD: the profile's values as read
    /// (<see cref="XmpProfileValues.Profile"/>) and as derived for the platform
    /// (<see cref="XmpProfileValues.Platform"/>), per <see cref="XmpProfileSettings"/>.
    /// </summary>
    [Serializable]
    public class XmpProfile : IXmpProfile
    {
        #region Private Fields

        /// <summary>
        /// An entry appears only when a value is first set. The count therefore reflects the
        /// settings touched, which Equals relies on.
        /// </summary>
        private Dictionary<XmpProfileSettings, XmpProfileValues> m_ProfileSettings = new Dictionary<XmpProfileSettings, XmpProfileValues>();

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets the raw XMP revision byte of the SPD.
        /// </summary>
        public Byte RawRevision { get; set; }

        /// <summary>
        /// Gets or sets the medium timebase dividend of the profile.
        /// </summary>
        public Byte MediumTimebaseDividend { get; set; }

        /// <summary>
        /// Gets or sets the medium timebase divisor of the profile.
        /// </summary>
        public Byte MediumTimebaseDivisor { get; set; }

        /// <summary>
        /// Gets the medium timebase in nanoseconds (dividend / divisor).
        /// </summary>
        public float MediumTimebase
        {
            get
            {
                // Example: dividend 1 and divisor 8 give 0.125 ns. This is float division, so a
                // zero divisor yields infinity or NaN rather than an exception.
                return (float)MediumTimebaseDividend / MediumTimebaseDivisor;
            }
        }

        /// <summary>
        /// Gets or sets the CAS latencies the profile supports.
        /// </summary>
        public XmpCasSupported SupportedCL { get; set; }

        /// <summary>
        /// Gets or sets whether the profile is an unsupported one.
        /// </summary>
        public bool IsUnsupportedProfile { get; set; }

        /// <summary>
        /// Gets the profile and platform values per setting.
        /// </summary>
        public IDictionary<XmpProfileSettings, XmpProfileValues> ProfileSettings
        {
            get
            {
                return m_ProfileSettings;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Sets the value the profile gives for a setting.
        /// </summary>
        public void SetProfileValue<T>(XmpProfileSettings setting, T value) where T : IComparable
        {
            // Replaces only the Profile pair and keeps the Platform value of the same setting.
            _GetValues(setting).Profile = new ValueTypePair { Value = value, Type = typeof(T) };
        }

        /// <summary>
        /// Sets the value derived for the platform for a setting.
        /// </summary>
        public void SetPlatformValue<T>(XmpProfileSettings setting, T value) where T : IComparable
        {
            _GetValues(setting).Platform = new ValueTypePair { Value = value, Type = typeof(T) };
        }

        /// <summary>
        /// Gets the value the profile gives for a setting.
        /// </summary>
        public T GetProfileValue<T>(XmpProfileSettings setting)
        {
            // The cast needs the exact stored type. A value set as float must be read as float,
            // and a Byte read as int throws InvalidCastException. A setting never set throws
            // KeyNotFoundException. A setting with only a Platform value throws
            // NullReferenceException.
            return (T)m_ProfileSettings[setting].Profile.Value;
        }

        /// <summary>
        /// Copies the profile with its values.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies the scalar properties. The settings get new XmpProfileValues,
            // so setting a value on the clone leaves the original's entries as they were.
            XmpProfile profile = (XmpProfile)MemberwiseClone();

            profile.m_ProfileSettings = new Dictionary<XmpProfileSettings, XmpProfileValues>();
            foreach (KeyValuePair<XmpProfileSettings, XmpProfileValues> pair in m_ProfileSettings)
            {
                profile.m_ProfileSettings.Add(pair.Key, new XmpProfileValues { Profile = pair.Value.Profile, Platform = pair.Value.Platform });
            }

            return profile;
        }

        /// <summary>
        /// Two profiles are equal when they give the same values for the same settings.
        /// </summary>
        public bool Equals(IXmpProfile other)
        {
            // Only Profile values are compared; Platform values, IsUnsupportedProfile and the
            // timebase bytes are ignored. object.Equals is used, so the same number stored as
            // float and as Byte counts as different.
            if (other == null || other.ProfileSettings.Count != m_ProfileSettings.Count)
            {
                return false;
            }

            foreach (KeyValuePair<XmpProfileSettings, XmpProfileValues> pair in m_ProfileSettings)
            {
                XmpProfileValues values;
                if (!other.ProfileSettings.TryGetValue(pair.Key, out values)
                    || !object.Equals(_ProfileValue(pair.Value), _ProfileValue(values)))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion Public Methods

        #region Private Methods

        private XmpProfileValues _GetValues(XmpProfileSettings setting)
        {
            XmpProfileValues values;
            if (!m_ProfileSettings.TryGetValue(setting, out values))
            {
                values = new XmpProfileValues();
                m_ProfileSettings.Add(setting, values);
            }

            return values;
        }

        private static IComparable _ProfileValue(XmpProfileValues values)
        {
            // A missing pair or a missing Profile value compares as null, so two such entries
            // count as equal.
            return (values == null || values.Profile == null) ? null : values.Profile.Value;
        }

        #endregion Private Methods
    }
}
