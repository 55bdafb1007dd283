/*
 * Serializes any object to XML and writes it to a file resolved through the temp-path helper,
 * replacing an existing file; any failure is logged and swallowed, so callers don't see it.
 */
using System;
using System.IO;
using PerfTuneCommon;


namespace PerfTuneServiceLayer
{
    public static class InfoLogger
    {
        public static void LogObjectToDisk(string path, object data)
        {
            try
            {
                string xml = StringHelpers.SerializeToXml(data);

                string fp = PerfTuneCommon.SystemPaths.GetTempPath(path);

                //write it to disk
                using (StreamWriter file = new StreamWriter(fp))
                {
                    file.Write(xml);
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
        }
    }
}
