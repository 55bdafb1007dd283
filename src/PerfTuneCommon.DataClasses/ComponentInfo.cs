namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// A system component (processor, BIOS, board, memory ...) entry
    /// </summary>
    public class ComponentInfo
    {
        /// <summary>
        /// Plain data with no defaults: strings start null and numbers zero.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public int InstanceId { get; set; }

        public int Order { get; set; }
    }
}
