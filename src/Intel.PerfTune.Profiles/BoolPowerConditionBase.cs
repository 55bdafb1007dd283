using System;
using System.Diagnostics.CodeAnalysis;

namespace Intel.PerfTune.Profiles
{
    /// <summary>
    /// Base class for Power related Boolean conditions
    /// </summary>
    public abstract class BoolPowerConditionBase: PowerConditionBase
    {
        /// <summary>
        /// Abstract method to get the current value of the condition
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract bool GetCurrentValue();

        /// <summary>
        /// Current boolean value of the condition
        /// </summary>
        protected bool Value { get; set; }

        /// <summary>
        /// Gets the current value and determines whether to 
        /// notify the Profile framework of a change 
        /// after a Power mode change has detected
        /// </summary>
        /// <returns></returns>
        protected override bool OnPowerModeChanged()
        {
            // Called for both power mode and battery state events, so every subclass is
            // re-evaluated on either kind of change.
            bool newValue = GetCurrentValue();
            // Returns true only when the value flips, so Changed is raised on transitions and not
            // on every notification.
            if (newValue != Value)
            {
                Value = newValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs evaluation
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        protected override bool PerformEvaluate(string parameter)
        {
            // Boolean.Parse accepts "true"/"false" in any case and throws on null or any other
            // text.
            return Value == Boolean.Parse(parameter);
        }
    }
}
