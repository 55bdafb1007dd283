using System.Collections.Generic;
using Knob = Intel.PerfTune.Knobs.Knob;
using Intel.PerfTune.Monitoring;

namespace Intel.PerfTune.Plugins
{
    /// <summary>
    /// Status of the plugin. Plugin initalization could end with either sucess or failure.
    /// </summary>
    public enum InitStatus {
        /// <summary>
        /// Plugin is intialized
        /// </summary>
        INITIALIZED, 
        /// <summary>
        /// Plugin is not initialized
        /// </summary>
        NOT_INITIALIZED, 
        /// <summary>
        /// Plugin is intialized but the platform on which it ran is not supported
        /// </summary>
        NOT_SUPPORTED
    }

    /// <summary>
    /// Plugin interface for plugin managers
    /// </summary>
    public interface IPluginManager
    {
        /// <summary>
        /// Intializes the plugin from a data source. As a result the knobs and monitors should
        /// be ready to use.
        /// </summary>
        void Init();

        /// <summary>
        /// A map from knob identifiers to status for plugins that failed to initialize. 
        /// This status should include detailed error information to allow the correction of 
        /// the intialization error. Only valid after Init is called.
        /// </summary>
        IDictionary<RemotingBoundary2.KnobID, string> InitErrors { get; }

        /// <summary>
        /// Gets a set of all the knobs managed by the plugin. 
        /// Only valid after Init is called.
        /// </summary>
        IDictionary<RemotingBoundary2.KnobID,Knob> Knobs { get; }

        /// <summary>
        /// Gets a knob by knob ID. 
        /// </summary>
        /// <param name="id">The knob ID</param>
        /// <returns>A knob or null if the knob was not found</returns>
        Knob GetKnob(RemotingBoundary2.KnobID id);


        /// <summary>
        /// A lit of all the monitorings managed by the plugin.
        /// </summary>
        IList<IMonitoringImpl> Monitors { get; }

    }
}
