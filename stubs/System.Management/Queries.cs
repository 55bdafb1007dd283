// Stand-in for System.Management (WMI): WQL data and event queries.
namespace System.Management
{
    public abstract class ManagementQuery
    {
        protected ManagementQuery(string query)
        {
            QueryString = query;
        }

        /// <summary>
        /// QueryString is fixed here, but in System.Management it can be set.
        /// </summary>
        public virtual string QueryString { get; private set; }
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query) : base(query)
        {
        }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery(string query) : base(query)
        {
        }
    }

    public class WqlEventQuery : EventQuery
    {
        /// <summary>The events of a class.</summary>
        public WqlEventQuery(string eventClassName)
            : base("SELECT * FROM " + eventClassName)
        {
        }
    }
}
