using System;
using System.Globalization;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// A virtual device could not process a command.
    /// </summary>
    public class VirtualDeviceException : Exception
    {
        public VirtualDeviceException(string message)
            : base(message)
        {
        }

        public VirtualDeviceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// string.Format throws FormatException if format refers to any placeholder beyond {0}.
        /// </summary>
        public static string GetMessage(string format, object arg0)
        {
            // The invariant culture keeps numbers formatted the same whatever the thread culture.
            return string.Format(CultureInfo.InvariantCulture, format, arg0);
        }

        public static string GetMessage2(string format, object arg0, object arg1)
        {
            return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
        }

        /// <summary>
        /// Message for a virtual device command that could not be sent.
        /// </summary>
        public static string GetMessageFailedToSend(ItemId itemId, object command)
        {
            // The command's type name appears before the item id. Only the type name is shown,
            // never its value, and a null command prints "null".
            return GetMessage2("Failed to send {1} for ItemId {0}.", itemId, command != null ? command.GetType().Name : "null");
        }
    }
}
