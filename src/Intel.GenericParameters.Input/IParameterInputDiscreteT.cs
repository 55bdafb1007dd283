using Intel.GenericParameters.ReadOnly;

namespace Intel.GenericParameters.Input
{
    /// <summary>
    /// A writable parameter that takes one of a set of supported values of type T.
    /// </summary>
    public interface IParameterInputDiscrete<T> : IParameterInput<T>, IParameterReaderDiscrete<T>
    {
    }
}
