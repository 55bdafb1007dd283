using System.Collections.ObjectModel;

namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A parameter that takes one of a set of supported values of type T.
    /// </summary>
    public interface IParameterReaderDiscrete<T> : IParameterReader<T>, IParameterReaderDiscrete
    {
        /// <summary>
        /// The values the parameter supports.
        /// </summary>
        new ReadOnlyCollection<T> SupportedValues { get; }

        /// <summary>
        /// Raised when the supported values change.
        /// </summary>
        new event DelegatePropertyChanged<IParameterReaderDiscrete<T>, ReadOnlyCollection<T>> OnSupportedValuesChanged;
    }
}
