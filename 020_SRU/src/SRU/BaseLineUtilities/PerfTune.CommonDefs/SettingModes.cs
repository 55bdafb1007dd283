namespace Intel.PerfTune.CommonDefs
{
    public enum SettingModes
    {
        Discrete,
        Continuous,
        Monitor,
        None
    }
}
