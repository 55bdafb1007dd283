namespace Intel.PerfTune.CommonDefs
{
    //Interface to represent a setting handed over before its kind is known; the receiver casts it to the specific IInitialized*Setting
    public interface IInitializedSettingDeferred : IInitializedSetting
    {
    }
}
