using Intel.GenericParameters.Input;

namespace Intel.PerfTune.CommonDefs
{
    //Interface to represent an initialized setting with a value of type T
    public interface IInitializedSetting<T> : IInitializedSetting, IParameterInput<T>
    {
    }
}
