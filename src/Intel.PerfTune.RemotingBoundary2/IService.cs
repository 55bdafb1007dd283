using System;
using System.Collections.Generic;
using System.Globalization;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The service a client connects to; it hands out the other services once initialized.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// Use the service properties only once Initialized is true.
        /// </summary>
        ITuning Tuning { get; }

        IMonitoring Monitoring { get; }

        ITesting Testing { get; }

        IProfileStore ProfileStore { get; }

        IProfileManager ProfileManager { get; }

        ICategories Categories { get; }

        IPlatformInfo PlatformInfo { get; }

        /// <summary>
        /// Until this is true, watch InitializationStatus for completion or errors.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Raised on initialization progress, error and completion.
        /// </summary>
        event EventHandler<InitializationStatusEventArgs> InitializationStatus;

        IList<string> InitializationProgress { get; }

        IList<string> InitializationErrors { get; }

        void SetPreferences(uint processId, IList<CultureInfo> cultures);

        /// <summary>
        /// Registers a client process; the server tracks it until it exits.
        /// </summary>
        void RegisterProcess(int processId);

        /// <summary>
        /// Service metadata ("Instance", "Version").
        /// </summary>
        IDictionary<string, string> Metadata { get; }
    }
}
