using System;
using System.Management;


namespace Intel.PlatformDetection
{
    /// <summary>
    /// Runs one WMI query and returns the named property as raw SMBIOS bytes.
    /// </summary>
    public class WmiRawSMBiosData
    {

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="wmiNamespace">WMI Namespeace to query for Raw SMBiosData</param>
        /// <param name="wqlQuery">WQL Query</param>
        /// <param name="propertyInterested">Property to retrieve raw data from</param>
        public WmiRawSMBiosData(string wmiNamespace, string wqlQuery, string propertyInterested)
        {
            m_WmiNamespace = wmiNamespace;
            m_WqlQuery = wqlQuery;
            m_PropertyInOutput = propertyInterested;
        }

        /// <summary>
        /// Get Raw SMBios info
        /// </summary>
        /// <returns>Return raw SMBios</returns>
        public byte[] GetRawSmbiosData()
        {
            byte[] retVal = null;
            object value = null;
            ConnectionOptions Conn = new ConnectionOptions();
            ManagementScope Scope = new ManagementScope(m_WmiNamespace, Conn);
            ObjectQuery oQuery = new ObjectQuery(m_WqlQuery);

            // Scope, query and connection errors are not caught here; they reach the caller.
            using (var searcher = new ManagementObjectSearcher(Scope, oQuery))
            {
            ManagementObjectCollection Coll = searcher.Get();

            // Only the last returned instance's value is kept. If no instance comes back, value
            // stays null.
            foreach (ManagementObject oReturn in Coll)
            {
                value = oReturn[m_PropertyInOutput];
            }
            }

            // "as" yields null when the property is missing, null, or not a byte array, so callers
            // must handle a null result.
            retVal = value as byte[];
            return retVal;
        }

        protected string m_WmiNamespace;
        protected string m_WqlQuery;
        protected string m_PropertyInOutput;
    }


    #region Wmi Query Helper
    /// <summary>
    /// A class that helps making a WMI Query in a generic manner.
    /// </summary>
    public static class WmiQuery
    {
        /// <summary>
        /// Get a property value from a management class 
        /// </summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="managementClass">Management Class</param>
        /// <param name="propertyName">Property Name</param>
        /// <returns>Property Value</returns>
        public static T GetPropertyValue<T>(string managementClass, string propertyName)
        {
            T result = default(T);
            // Any failure gives default(T): a missing class or property, a null value converted to
            // a value type, or a failed conversion. The caller cannot tell that apart from a real
            // default value.
            try
            {
                using (ManagementClass mc = new ManagementClass(managementClass))
                {
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // Only the first instance is read.
                        result = (T)Convert.ChangeType(mo[propertyName], typeof(T));
                        break; // There is only one bios object so no need to
                        //   process the mangement object returned.
                    }
                }

            }
            catch
            {
                result = default(T);
            }

            return result;
        }

    } // End of WmiQuery class
    #endregion

}
