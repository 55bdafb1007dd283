using Intel.GenericParameters.ReadOnly;

namespace Intel.GenericParameters.Input
{
    /// <summary>
    /// A parameter whose value of type T can be read and written.
    /// </summary>
    public interface IParameterInput<T> : IParameterReader<T>, IParameterInput
    {
        /// <summary>
        /// The current value.
        /// </summary>
        new T Value { get; set; }
    }
}
