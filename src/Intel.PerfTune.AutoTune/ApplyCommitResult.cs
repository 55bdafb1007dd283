/*
 * Holds the outcome of applying a commit: success and reboot flags, plus the new values of other
 * settings that changed along with it.
 */
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.AutoTune
{
    internal class ApplyCommitResult
    {
        private Dictionary<ItemId, System.IComparable> m_DependenciesUpdated;

        public bool RebootRequired { get; set; }
        public bool Success { get; set; }
        public Dictionary<ItemId, System.IComparable> DependenciesUpdated { get { return m_DependenciesUpdated; } }

        public void AddDependencyChange(ItemId setting, System.IComparable newValue)
        {
            // Created on first use, so DependenciesUpdated stays null until a change is added.
            // Adding the same ItemId twice throws.
            if (m_DependenciesUpdated == null)
            {
                m_DependenciesUpdated = new Dictionary<ItemId, System.IComparable>();
            }
            
            m_DependenciesUpdated.Add(setting, newValue);
        }
    }
}
