// Stand-in for System.Management (WMI): event subscriptions. The one event class with a source on this machine is
// Win32_PowerManagementEvent: while a watcher is started, the AC adapters Linux lists in /sys/class/power_supply
// (type "Mains") are checked once a second, and a change of their "online" state is delivered as EventType 10
// (power status change). Nothing else raises events; a machine without such adapters gets none.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class ManagementEventWatcher
    {
        private const string PowerEventClass = "Win32_PowerManagementEvent";
        private const ushort PowerStatusChange = 10;
        private const string PowerSupplies = "/sys/class/power_supply";

        private static readonly List<ManagementEventWatcher> s_Started = new List<ManagementEventWatcher>();
        private static Timer s_PollTimer;
        private static Dictionary<string, string> s_AcOnline;

        private readonly EventQuery m_Query;
        private WmiClass m_EventClass;

        public ManagementEventWatcher(EventQuery query)
        {
            m_Query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // The class is always looked up in root\cimv2, because this watcher has no scope to
            // set. The System.Management watcher has a Scope property that picks the namespace.
            m_EventClass = WmiRepository.GetClass(ManagementScope.DefaultNamespace, new WqlQuery(m_Query.QueryString).ClassName);
            // Only Win32_PowerManagementEvent subscriptions start here. WMI itself accepts other
            // event classes, such as __InstanceCreationEvent, but in this stub they fail with
            // Invalid class.
            if (!string.Equals(m_EventClass.Name, PowerEventClass, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            lock (s_Started)
            {
                if (!s_Started.Contains(this))
                {
                    s_Started.Add(this);
                }
                if (s_PollTimer == null)
                {
                    s_AcOnline = ReadAcOnline();
                    s_PollTimer = new Timer(Poll, null, 1000, 1000);
                }
            }
        }

        public void Stop()
        {
            lock (s_Started)
            {
                s_Started.Remove(this);
                if (s_Started.Count == 0 && s_PollTimer != null)
                {
                    s_PollTimer.Dispose();
                    s_PollTimer = null;
                }
            }
        }

        private static void Poll(object state)
        {
            List<ManagementEventWatcher> receivers;
            lock (s_Started)
            {
                Dictionary<string, string> now = ReadAcOnline();
                bool changed = now.Count != s_AcOnline.Count;
                foreach (KeyValuePair<string, string> adapter in now)
                {
                    string before;
                    changed |= !s_AcOnline.TryGetValue(adapter.Key, out before) || before != adapter.Value;
                }
                s_AcOnline = now;
                if (!changed)
                {
                    return;
                }
                receivers = new List<ManagementEventWatcher>(s_Started);
            }
            foreach (ManagementEventWatcher watcher in receivers)
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "EventType", PowerStatusChange },
                    { "TIME_CREATED", (ulong)DateTime.UtcNow.ToFileTimeUtc() }
                };
                EventArrivedEventHandler handler = watcher.EventArrived;
                if (handler != null)
                {
                    handler(watcher, new EventArrivedEventArgs(new ManagementBaseObject(watcher.m_EventClass, values)));
                }
            }
        }

        /// <summary>The "online" state of each AC adapter (power supply of type Mains).</summary>
        private static Dictionary<string, string> ReadAcOnline()
        {
            var online = new Dictionary<string, string>();
            if (Directory.Exists(PowerSupplies))
            {
                foreach (string supply in Directory.GetDirectories(PowerSupplies))
                {
                    try
                    {
                        if (File.ReadAllText(Path.Combine(supply, "type")).Trim() == "Mains")
                        {
                            online[supply] = File.ReadAllText(Path.Combine(supply, "online")).Trim();
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return online;
        }
    }
}
