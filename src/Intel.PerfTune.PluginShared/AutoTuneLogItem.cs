namespace Intel.PerfTune.PluginShared
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Intel.PerfTune.RemotingBoundary2;

    /// <summary>
    /// An entry of the auto-tune log: when, which script operation (its ID path) and what.
    /// </summary>
    [Serializable]
    public class AutoTuneLogItem : IAutoTuneLogItem
    {
        public List<uint> Author { get; set; }

        public DateTime TimeStamp { get; set; }

        public string Text { get; set; }

        public override string ToString()
        {
            // An Author path of 1, 4, 2 prints as "[1.4.2]" and a null Author as "[]"; invariant
            // culture keeps the output the same on every locale.
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}",
                TimeStamp,
                Author == null ? string.Empty : string.Join(".", Author.ConvertAll(a => a.ToString(CultureInfo.InvariantCulture)).ToArray()),
                Text);
        }
    }
}
