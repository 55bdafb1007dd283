namespace Intel.GenericParameters.ReadOnly
{
    /// <summary>
    /// Raised by a parameter when one of its properties changes.
    /// </summary>
    /// <param name="sender">The parameter whose property changed.</param>
    /// <param name="value">The new value of the property.</param>
    public delegate void DelegatePropertyChanged<TSender, TValue>(TSender sender, TValue value);
}
