namespace Intel.PerfTune.CommonDefs
{
    //Interface to represent the hecata operating mode (thermal control mode) setting
    public interface IInitializedHecetaOperatingModeSetting : IInitializedDiscreteSetting<ThermalControlMode>
    {
    }
}
