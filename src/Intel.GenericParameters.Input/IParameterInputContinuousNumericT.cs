using Intel.GenericParameters.ReadOnly;

namespace Intel.GenericParameters.Input
{
    /// <summary>
    /// A writable numeric parameter of type T that takes any value between a minimum and a maximum.
    /// </summary>
    public interface IParameterInputContinuousNumeric<T> : IParameterInput<T>, IParameterReaderContinuousNumeric<T>
    {
    }
}
