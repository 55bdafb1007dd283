using System.Collections.Generic;
using System.Xml.Serialization;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// A set of control values: a proposal, the active state or a saved profile
    /// </summary>
    public class TuningProfile
    {
        public TuningProfile()
        {
            this.ProposedValues = new List<TuningItem>();
        }

        /// <summary>
        /// Only this list and RebootRequired are serialized. RawProfile is left out, so it is null
        /// in a profile read back from XML.
        /// </summary>
        public List<TuningItem> ProposedValues { get; set; }

        /// <summary>
        /// The service's state (IState) or profile (IProfile) the values come from
        /// </summary>
        [XmlIgnore]
        public object RawProfile { get; set; }

        public bool RebootRequired { get; set; }
    }
}
