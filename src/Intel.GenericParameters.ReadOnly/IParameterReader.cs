using System;

namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// A parameter whose value can be read.
    /// </summary>
    public interface IParameterReader
    {
        /// <summary>
        /// The type of the value.
        /// </summary>
        Type DataType { get; }

        /// <summary>
        /// How the values of the parameter are constrained.
        /// </summary>
        ParameterConstraintTypes ConstraintType { get; }

        /// <summary>
        /// The current value.
        /// </summary>
        IComparable Value { get; }

        /// <summary>
        /// Raised when the value changes.
        /// </summary>
        event DelegatePropertyChanged<IParameterReader, IComparable> OnValueChanged;
    }
}
