namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A numeric parameter of type T that takes any value between a minimum and a maximum.
    /// </summary>
    public interface IParameterReaderContinuousNumeric<T> : IParameterReader<T>, IParameterReaderContinuousNumeric
    {
        /// <summary>
        /// The lowest value.
        /// </summary>
        new T Minimum { get; }

        /// <summary>
        /// The highest value.
        /// </summary>
        new T Maximum { get; }

        /// <summary>
        /// Raised when the minimum changes.
        /// </summary>
        new event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> OnMinimumChanged;

        /// <summary>
        /// Raised when the maximum changes.
        /// </summary>
        new event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> OnMaximumChanged;
    }
}
