namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A parameter whose value of type T can be read.
    /// </summary>
    public interface IParameterReader<T> : IParameterReader
    {
        /// <summary>
        /// The current value.
        /// </summary>
        new T Value { get; }

        /// <summary>
        /// Raised when the value changes.
        /// </summary>
        new event DelegatePropertyChanged<IParameterReader<T>, T> OnValueChanged;
    }
}
