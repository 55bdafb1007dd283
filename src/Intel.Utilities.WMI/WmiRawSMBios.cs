/*
 * Runs a configurable WQL query in a WMI namespace and returns one property of the result as a
 * byte array; SmbiosData uses it to fetch the raw SMBIOS tables.
 */
using System.Management;

namespace Intel.Utilities.WMI
{
    public class WmiRawSMBiosData
    {
        protected string m_WmiNamespace;
        protected string m_WqlQuery;
        protected string m_PropertyInOutput;

        public WmiRawSMBiosData(string wmiNamespace, string wqlQuery, string propertyInterested)
        {
            this.m_WmiNamespace = wmiNamespace;
            this.m_WqlQuery = wqlQuery;
            this.m_PropertyInOutput = propertyInterested;
        }

        public byte[] GetRawSmbiosData()
        {
            byte[] smbiosTablesData;
            object dataFromWmiCall = null;

            ConnectionOptions connOptions = new ConnectionOptions();
            ManagementScope mgmtScopewmiObject = new ManagementScope(this.m_WmiNamespace, connOptions);
            ObjectQuery objQWmiCmd = new ObjectQuery(this.m_WqlQuery);

            using (ManagementObjectSearcher mgmtobjSearcher = new ManagementObjectSearcher(mgmtScopewmiObject, objQWmiCmd))
            {
                ManagementObjectCollection wmiData = mgmtobjSearcher.Get();
                // always one collection member
                foreach (ManagementObject wmiSmbiosData in wmiData)
                {
                    // If the query yields more than one object, the value from the last one is
                    // kept.
                    dataFromWmiCall = wmiSmbiosData[this.m_PropertyInOutput];
                }
            }

            // The as cast gives null when no object was returned or when the property is not a
            // byte array.
            smbiosTablesData = dataFromWmiCall as byte[];

            return smbiosTablesData;
        }
    }
}
