using System;

namespace PerfTuneCommon
{
    /// <summary>
    /// Lets the service raise an event into this process: the service holds a delegate to this object
    /// (reached by reference over the client's channel), which hands the event to the local handler.
    /// </summary>
    public class EventProxy<T> : MarshalByRefObject where T : EventArgs
    {
        /// <summary>
        /// Deriving from MarshalByRefObject makes the service call back into this process instead
        /// of receiving a copy.
        /// </summary>
        private readonly EventHandler<T> handler;
        private readonly EventHandler<T> serverDelegate;

        public EventProxy(EventHandler<T> handler)
        {
            this.handler = handler;
            // Created once, so ServerDelegate returns the same instance for subscribing and
            // unsubscribing.
            this.serverDelegate = this.OnServerEvent;
        }

        /// <summary>
        /// The delegate to subscribe to the service's event
        /// </summary>
        public EventHandler<T> ServerDelegate
        {
            get { return this.serverDelegate; }
        }

        /// <summary>
        /// Called by the service when the event is raised
        /// </summary>
        public void OnServerEvent(object sender, T e)
        {
            // A null handler throws here, when the service raises the event, not at construction.
            this.handler(sender, e);
        }

        /// <summary>
        /// Lives as long as the process: the service may raise the event at any time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Under .NET Remoting a null lease means infinite lifetime. Otherwise an idle proxy
            // could be disconnected and the service's callback would fail.
            return null;
        }
    }
}
