using System;
using System.Runtime.Serialization;

namespace Intel.PerfTune.ServerUtilities
{
	/// <summary>
	/// Thrown to a client that registers with a server which could not acquire the PerfTune application mutex
	/// when it started (another PerfTune server held it); that server stops.
	/// </summary>
	[Serializable]
	public class PerfTuneAppMutexNotAcquiredException : Exception
	{
		/// <summary>
		/// Takes no arguments because the message is fixed: this exception reports only the one
		/// condition.
		/// </summary>
		public PerfTuneAppMutexNotAcquiredException()
			: base("The PerfTune server could not acquire the application mutex; another PerfTune server is running.")
		{
		}

		/// <summary>
		/// Rebuilds the exception on the client side of the remoting channel.
		/// </summary>
		protected PerfTuneAppMutexNotAcquiredException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
