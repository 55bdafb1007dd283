namespace Intel.PerfTune.Plugins {
    /// <summary>
    /// A simple delegate wrapper for ICommand.Handler events.
    /// </summary>
    /// <param name="sender">The sender of the command or null if the sender was not specified.</param>    
    public delegate void DelegateCommandHandler(object sender);
}
