using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.ItemPrioritization
{
    /// <summary>
    /// Gives each ItemId the priority its virtual device commands are queued with:
    /// settings the user tunes go first, values derived from them next, monitors polled
    /// in the background last.
    /// </summary>
    public static class Prioritization
    {
        /// <summary>
        /// Gets the message priority of an item's commands.
        /// </summary>
        /// <param name="item">The item the command is for</param>
        /// <returns>The priority to queue the command with</returns>
        public static MessagePriority GetPriority(ItemId item)
        {
            // Every item type other than a setting or a derived setting falls to Low, so a new
            // item type is queued Low until it gets its own case.
            switch (ItemIdUtil.GetItemType(item))
            {
                case ItemType.SETTING_ITEM_TYPE:
                    return MessagePriority.High;

                case ItemType.DERIVED_SETTING_TYPE:
                    return MessagePriority.Normal;

                default:
                    return MessagePriority.Low;
            }
        }
    }
}
