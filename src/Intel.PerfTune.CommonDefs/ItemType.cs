/*
 * Classifies items as settings, derived settings or monitoring items; Array takes the next value,
 * 3.
 */
namespace Intel.PerfTune.CommonDefs
{
    public enum ItemType
    {
        SETTING_ITEM_TYPE = 0,
        DERIVED_SETTING_TYPE = 1,
        MONITORING_ITEM_TYPE = 2,
        Array = 3,                  // not an item type of its own

        /// <summary>
        /// Aliases only; they reuse the values above and add none.
        /// </summary>
        FULLY_DEPENDENT = SETTING_ITEM_TYPE,
        DERIVED = DERIVED_SETTING_TYPE,
        DerivedItem = DERIVED_SETTING_TYPE,
        READ_ONLY = MONITORING_ITEM_TYPE,
    }
}
