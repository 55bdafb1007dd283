// Stand-in for System.Management (WMI): converts CIM DMTF datetimes ("yyyymmddHHMMSS.mmmmmmsUUU").
using System.Globalization;

namespace System.Management
{
    public sealed class ManagementDateTimeConverter
    {
        private ManagementDateTimeConverter()
        {
        }

        /// <summary>Converts a DMTF datetime to local time; fields written as '*' count as absent (earliest value).</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
            {
                throw new ArgumentOutOfRangeException("dmtfDate");
            }
            Func<int, int, int, int> field = (start, length, absent) =>
            {
                string s = dmtfDate.Substring(start, length);
                return s.Trim('*').Length == 0 ? absent : int.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
            };
            DateTime utc = new DateTime(field(0, 4, 1), field(4, 2, 1), field(6, 2, 1), field(8, 2, 0), field(10, 2, 0), field(12, 2, 0), DateTimeKind.Utc)
                .AddTicks(field(15, 6, 0) * 10L);
            int offsetMinutes = field(22, 3, 0) * (dmtfDate[21] == '-' ? -1 : 1);
            return utc.AddMinutes(-offsetMinutes).ToLocalTime();
        }
    }
}
