using System.Linq;

namespace Intel.PerfTune.Monitoring
{
	using RemotingBoundary2;

	/// <summary>
	/// <para>A simple UC to handle monitor specifications, including parsing out</para>
	/// <para> the monitor constructs from file,</para>
	/// <para>as well as handling run time queries against the catalog (providing</para>
	/// <para>Monitors, monitor,values, thresholds, etc.)  based on those specifications.</para>
	/// </summary>
	public interface IMonitorConfigurator
	{
		/// <summary>
		/// Queries are answered from specifications parsed from file, so run this before calling
		/// GetMonitorData.
		/// </summary>
		void Initialize();

		MonitorData GetMonitorData( MonitorID id);
	}
}
