using System;
using Intel.GenericParameters.ReadOnly;

namespace Intel.GenericParameters.Input
{
    /// <summary>
    /// A parameter whose value can be read and written.
    /// </summary>
    public interface IParameterInput : IParameterReader
    {
        /// <summary>
        /// The current value.
        /// </summary>
        new IComparable Value { get; set; }

        /// <summary>
        /// Whether the value may be written.
        /// </summary>
        bool IsValueWritable { get; }

        /// <summary>
        /// Raised when IsValueWritable changes.
        /// </summary>
        event DelegatePropertyChanged<IParameterInput, bool> OnIsValueWritableChanged;
    }
}
