using Intel.GenericParameters.Input;

namespace Intel.GenericParameters.FullControl
{
    /// <summary>
    /// A parameter under full control of its owner, which names it.
    /// </summary>
    public interface IParameter : IParameterInput
    {
        /// <summary>
        /// The name of the item the parameter stands for.
        /// </summary>
        string ItemIdString { get; set; }
    }
}
