using System;

namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A numeric parameter that takes any value between a minimum and a maximum.
    /// </summary>
    public interface IParameterReaderContinuousNumeric : IParameterReader
    {
        /// <summary>
        /// The lowest value.
        /// </summary>
        IComparable Minimum { get; }

        /// <summary>
        /// The highest value.
        /// </summary>
        IComparable Maximum { get; }

        /// <summary>
        /// Raised when the minimum changes.
        /// </summary>
        event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> OnMinimumChanged;

        /// <summary>
        /// Raised when the maximum changes.
        /// </summary>
        event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> OnMaximumChanged;
    }
}
