namespace Intel.PerfTune.RemotingServer
{
	/// <summary>
	/// Tracks clients inside the server process, counted like remote client processes.
	/// </summary>
	public interface IRemotingClientTracking
	{
		/// <summary>
		/// Registering the same object twice counts it only once.
		/// </summary>
		void RegisterInnerProcessClient(object client);

		void UnregisterInnerProcessClient(object client);
	}
}
