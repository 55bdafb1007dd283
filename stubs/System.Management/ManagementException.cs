// Stand-in for System.Management (WMI): the error WMI reports ("Not found", "Invalid class", "Invalid query", ...).
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
