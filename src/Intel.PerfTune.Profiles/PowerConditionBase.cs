using System;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;

namespace Intel.PerfTune.Profiles
{
    /// <summary>
    /// Tracks power mode and battery state from the resolved IPowerManager and raises Changed when
    /// a subclass reports its value flipped.
    /// </summary>
    public abstract class PowerConditionBase: ICondition, IDisposable
    {
        /// <summary>
        /// PowerManager Proxy
        /// </summary>
        protected IPowerManager PowerManager { get; private set; }

        /// <summary>
        /// Battery state
        /// </summary>
        protected BatteryStateInfo BatteryState { get; private set; }
        
        /// <summary>
        /// Power mode
        /// </summary>
        protected PowerModeInfo PowerMode { get; private set; }

        /// <summary>
        /// Abstract method to get state of Condition on power mode change
        /// </summary>
        /// <returns></returns>
        protected abstract bool OnPowerModeChanged();

        /// <summary>
        /// Base class constructor
        /// </summary>
        protected PowerConditionBase()
        {
            // Resolve Required Interfaces
            PowerManager = IoC.Resolve<IPowerManager>();

            // Register for Power Notifications
            PowerManager.BatteryStateChanged += powerManager_BatteryStateChanged;
            // Subscribing before reading the initial state means a change arriving between the two
            // reads is still delivered.
            PowerManager.PowerModeChanged += powerManager_PowerModeChanged;

            // Initialize Current Power State
            BatteryState = PowerManager.BatteryState;
            // Derived constructors run after this, so their initial GetCurrentValue reads these
            // values.
            PowerMode = PowerManager.PowerMode;
        }

        private void powerManager_PowerModeChanged(object sender, PowerModeChangeEventArgs e)
        {
            // Store the new mode before re-evaluating, because GetCurrentValue reads this
            // property.
            PowerMode = e.NewMode;
            if (OnPowerModeChanged())
            {
                OnChange();
            }
        }

        private void powerManager_BatteryStateChanged(object sender, BatteryStateChangeEventArgs e)
        {
            // Store the new state before re-evaluating, because GetCurrentValue reads this
            // property.
            BatteryState = e.NewState;
            if (OnPowerModeChanged())
            {
                OnChange();
            }
        }

        private void OnChange()
        {
            // copy to a temporary variable to be thread-safe.
            EventHandler tempDelegate = Changed;
            // Checking the local copy avoids a NullReferenceException if the last handler
            // unsubscribes between the check and the call.
            if (tempDelegate != null)
            {
                tempDelegate(this, new EventArgs());
            }
        }

        /// <summary>
        /// Performs the evaluation
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool Evaluate(string parameter)
        {
            return PerformEvaluate(parameter);
        }
        
        /// <summary>
        /// Performs evaluation
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        protected abstract bool PerformEvaluate(string parameter);

        /// <summary>
        /// State changed event
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Unsubscribing stops further callbacks and drops the manager's reference to this object;
        /// after this, state is no longer updated.
        /// </summary>
        protected virtual void Dispose(bool explicitDisposing)           
        {
            // releasing managed resources
            if (explicitDisposing && PowerManager != null)
            {
                PowerManager.BatteryStateChanged -= powerManager_BatteryStateChanged;
                PowerManager.PowerModeChanged -= powerManager_PowerModeChanged;
                // Nulling the proxy makes a second Dispose a no-op.
                PowerManager = null;
            }
        }

        /// <summary>
        /// IDisposable Implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true); //true: safe to free managed resources
            GC.SuppressFinalize(this); // This object will be cleaned up by the Dispose method.
                                       // Therefore, you should call GC.SupressFinalize to
                                       // take this object off the finalization queue 
                                       // and prevent finalization code for this object
                                       // from executing a second time.
        }
    }
}
