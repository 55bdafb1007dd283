namespace Intel.PerfTune.CommonDefs
{
    public enum ItemType
    {
        SETTING_ITEM_TYPE = 0,
        DERIVED_SETTING_TYPE = 1,
        MONITORING_ITEM_TYPE = 2,
    }
}
