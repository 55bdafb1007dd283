using System;
using System.Collections.ObjectModel;

namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A parameter that takes one of a set of supported values.
    /// </summary>
    public interface IParameterReaderDiscrete : IParameterReader
    {
        /// <summary>
        /// The values the parameter supports.
        /// </summary>
        ReadOnlyCollection<IComparable> SupportedValues { get; }

        /// <summary>
        /// Raised when the supported values change.
        /// </summary>
        event DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> OnSupportedValuesChanged;
    }
}
