using System;
using System.Collections.Generic;
using System.Timers;
using System.Runtime.Remoting.Lifetime;

namespace Intel.Utilities
{
    /// <summary>
    /// A RemotedObjectScavenger scans a TimeSpan interval and looks for expired
    /// 'leases' (possible to extend) for registered objects that are derived from
    /// MarshalByRefObject, and notifies interested parties for further disposition
    /// of such expired things, by calling an OnScavenged delegate.
    /// 
    /// Register MarshalByRefObjects with 'RegisterObject'.
    /// 
    /// If a handler registered for OnScavenged goes to bat for a scavenged
    /// object by renewing its lease, the process of scavenging may well occur
    /// again at some future point.
    /// 
    /// If IDisposable, the polling interval must necessarily be
    /// somewhat longer than the expected time it will take for the
    /// remotable object to shutdown and relinquish handles and memory
    /// being utilized.
    /// </summary>
    public class RemotedObjectScavenger : IDisposable
    {
        public delegate void DelegateOnScavenged(RemotedObjectScavenger sender,
                                                 MarshalByRefObject scavenged);

        public event DelegateOnScavenged OnScavenged;

        /// <summary>
        /// Weak references, so registration alone does not keep an object from being collected.
        /// </summary>
        private List<WeakReference> m_Objects = new List<WeakReference>();

        private System.Timers.Timer m_Timer = new System.Timers.Timer();

        public void RegisterObject(MarshalByRefObject mbr)
        {
            lock (m_Objects)
            {
                m_Objects.Add(new WeakReference(mbr));
            }
        }

        /// <summary>
        /// The timer starts right away, and Elapsed runs on thread-pool threads. The list is
        /// therefore guarded by locking on m_Objects. A non-positive interval is rejected by Timer.
        /// </summary>
        public RemotedObjectScavenger(float polling_interval_ms)
        {
            m_Timer.Interval = polling_interval_ms;

            m_Timer.Elapsed += _HandleTimerElapsed;
            m_Timer.Start();
        }

        void _HandleTimerElapsed(object sender, ElapsedEventArgs args)
        {
            List<WeakReference> remove_us = new List<WeakReference>();

            lock (m_Objects)
            {
                // Check leases; at most one expired object is handled per tick
                foreach (WeakReference wref in m_Objects)
                {
                    // IsAlive can turn false between this check and reading Target, hence the
                    // second null check below.
                    if (wref.IsAlive == true)
                    {
                        MarshalByRefObject obj = (MarshalByRefObject) wref.Target;
                        if (obj != null)
                        {
                            // GetLifetimeService returns null for objects with no lease; these are
                            // kept and never scavenged.
                            ILease lease = (ILease)obj.GetLifetimeService();
                            if (lease != null)
                            {
                                if (lease.CurrentState == LeaseState.Expired)
                                {
                                    remove_us.Add(wref);
                                    // The expired object is disposed inside the lock, before any
                                    // handler sees it.
                                    IDisposable disp = obj as IDisposable;
                                    if (disp != null)
                                        disp.Dispose();
                                    break;
                                }
                            }
                        }

                        else
                        {
                            remove_us.Add(wref);
                        }
                    }

                    else
                    {
                        remove_us.Add(wref);
                    }
                }


                // Removal happens in a second pass because the list cannot change while it is
                // being enumerated.
                foreach ( WeakReference wref in remove_us )
                {
                    m_Objects.Remove(wref);
                }
            }

            // Handlers run outside the lock, so they don't block RegisterObject or other ticks.
            // Dead references have a null Target and raise no event, so only expired,
            // still-reachable objects are reported.
            foreach (WeakReference wref in remove_us )
            {
                MarshalByRefObject obj = (MarshalByRefObject)wref.Target;
                if ( obj != null && OnScavenged != null )
                    OnScavenged(this, obj);
            }
        }

        /// <summary>
        /// Only objects whose lease has already expired are disposed here. Live ones are merely
        /// dropped from the list, and no OnScavenged is raised.
        /// </summary>
        public void Dispose()
        {
            m_Timer.Stop();
            m_Timer.Elapsed -= _HandleTimerElapsed;

            lock (m_Objects)
            {
                foreach (WeakReference wref in m_Objects)
                {
                    if (wref.IsAlive == true)
                    {
                        MarshalByRefObject obj = (MarshalByRefObject)wref.Target;
                        if (obj != null)
                        {
                            ILease lease = (ILease)obj.GetLifetimeService();
                            if ( lease != null && lease.CurrentState == LeaseState.Expired )
                            {
                                IDisposable id = obj as IDisposable;
                                if (id != null)
                                    id.Dispose();
                            }
                        }
                    }
                }

                m_Objects.Clear();
            }
        }

    }
}
