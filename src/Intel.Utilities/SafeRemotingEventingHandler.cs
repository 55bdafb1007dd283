/*
 * Wraps a private event so that raising it runs each subscriber on its own new thread and
 * unsubscribes any subscriber whose call throws. Subscription changes and the copying of the
 * invocation list share synchLock, so Invoke works on a stable copy while handlers are added or
 * removed.
 */
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Intel.Utilities
{
    /// <summary>
    /// Provides an Event Handler that swallows remoting exceptions that arise when the event
    /// is raised and an Event Subscriber is no longer available.
    /// 
    /// Remoting Proxies are pushed out asynchronously and concurrently, and this class isolates
    /// an event handler so it doesn't lock-up or die when a remote listener disconnects.
    /// </summary>
    /// <typeparam name="T">EventArgs Type</typeparam>
    public class SafeRemotingEventingHandler<T> where T : EventArgs
    {
        #region Internal Eventing Mechanism

        private event EventHandler<T> InternalEvent;

        #endregion

        #region Synchro

        object synchLock = new object();

        #endregion

        #region Public Interface
        
        public SafeRemotingEventingHandler()
        {
        }

        public event EventHandler<T> EventHandler
        {
            add
            {
                lock (this.synchLock)
                    InternalEvent += value;
            }
            remove
            {
                lock (this.synchLock)
                    InternalEvent -= value;
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers")]
        public void Invoke(object sender, T args)
        {
            Delegate[] invokees = null;

            lock (this.synchLock)
            {
                if (InternalEvent != null)
                {
                    // The list is copied under the lock so that later subscription changes do not
                    // affect this raise.
                    invokees = this.InternalEvent.GetInvocationList();
                }
            }

            if ((invokees != null) && (invokees.Length > 0))
            {
                EventHandler<T> dlgt = null;

                foreach (Delegate d in invokees)
                {
                    dlgt = d as EventHandler<T>;
                    if (dlgt != null)
                    {
                        InvocationContext ctx = new InvocationContext(dlgt, sender, args);

                        Thread invokeThread = new Thread(InvocationThreadWorker);
                        invokeThread.Start(ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Swallows any exception from the handler and removes that handler, so it receives no
        /// later events. The remove accessor takes synchLock again, which works because Monitor
        /// locks are reentrant on the same thread.
        /// </summary>
        private void InvocationThreadWorker(Object obj)
        {
            InvocationContext context = obj as InvocationContext;

            if (context != null)
            {
                try
                {
                    context.Delegate(context.Sender, context.Arguments);
                }
                catch
                {
                    lock (this.synchLock)
                    {
                        this.EventHandler -= context.Delegate;
                    }
                }
            }
        }

        /// <summary>
        /// Carries the delegate, sender and arguments through the single object parameter that a
        /// parameterized thread start accepts.
        /// </summary>
        internal class InvocationContext
        {
            public EventHandler<T> Delegate
            {
                get;
                private set;
            }

            public T Arguments
            {
                get;
                private set;
            }

            public Object Sender
            {
                get;
                private set;
            }

            public InvocationContext(EventHandler<T> dlgt, Object sender, T args)
            {
                this.Delegate = dlgt;
                this.Sender = sender;
                this.Arguments = args;
            }
        }

        #endregion
    }
}
