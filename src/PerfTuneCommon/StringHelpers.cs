using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace PerfTuneCommon
{
    /// <summary>
    /// Formatting of log messages and dumps
    /// </summary>
    public static class StringHelpers
    {
        /// <summary>
        /// Serializes the object to XML, as its type's XmlSerializer writes it
        /// </summary>
        public static string SerializeToXml(object data)
        {
            // Uses the runtime type, so a derived class such as XmpTuningControl is written with
            // its own members; a null argument throws here.
            XmlSerializer serializer = new XmlSerializer(data.GetType());
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, data);
                // A StringWriter reports UTF-16, so the XML declaration says utf-16.
                return writer.ToString();
            }
        }

        /// <summary>
        /// Formats a log message, culture independent
        /// </summary>
        public static string FormatLog(string format, params object[] args)
        {
            // Invariant culture keeps numbers and dates in logs the same whatever the user's
            // locale.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
