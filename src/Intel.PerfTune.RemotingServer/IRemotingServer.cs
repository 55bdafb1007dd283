namespace Intel.PerfTune.RemotingServer
{
	/// <summary>
	/// The remoting server: opens and closes the channels clients connect on.
	/// </summary>
	public interface IRemotingServer
	{
		/// <summary>
		/// Returns true when the channels are registered; a channel failure throws instead.
		/// </summary>
		bool Start();

		void Stop();
	}
}
