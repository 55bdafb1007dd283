using System.Collections.Generic;

namespace Intel.PerfTune.RemotingServer
{
	/// <summary>
	/// Reports the server initialization to clients.
	/// </summary>
	public interface IPerfTuneInitializer
	{
		/// <summary>
		/// Service metadata offered to clients.
		/// </summary>
		IDictionary<string, string> Metadata { get; }

		/// <summary>
		/// Messages accumulate until CompleteInitialization, which clears progress but keeps
		/// errors.
		/// </summary>
		void UpdateProgress(string progress);

		void UpdateError(string error);

		void CompleteInitialization();
	}
}
