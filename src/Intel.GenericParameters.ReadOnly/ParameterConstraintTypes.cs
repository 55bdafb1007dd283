namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// How the values a parameter may take are constrained.
    /// </summary>
    public enum ParameterConstraintTypes
    {
        /// <summary>Any value of the data type may be written.</summary>
        NoWriteConstraint = 0,

        /// <summary>The value must be one of the supported values.</summary>
        DiscreteSet,
        /// <summary>
        /// These aliases share DiscreteSet's value. They compare equal, and ToString may return any
        /// of the names.
        /// </summary>
        Discrete = DiscreteSet,
        SupportedValues = DiscreteSet,
        ListOfChoices = DiscreteSet,
        WriteConstraintDiscrete = DiscreteSet,

        /// <summary>The value must lie between the minimum and the maximum.</summary>
        RangeComparable,
        /// <summary>
        /// RangeComparable is 2 because it follows an alias of 1. ConstantMinimum and
        /// ConstantMaximum are therefore 3 and 4.
        /// </summary>
        ParameterConstraintContinuous = RangeComparable,
        WriteConstraintContinuous = RangeComparable,

        /// <summary>The minimum is fixed, the value may be raised.</summary>
        ConstantMinimum,

        /// <summary>The maximum is fixed, the value may be lowered.</summary>
        ConstantMaximum
    }
}
