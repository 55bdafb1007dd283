using System;
using System.Linq;
using System.Threading;

namespace Intel.Utilities
{
    /// <summary>
    /// This kind of timer attempts to  preempt more normal lower priority
    /// threads.  Normally, timers use threads pulled from the thread pool,
    /// and I've observed quite varied timing for events raised by the timers
    /// (because the thread execution is not active for the timer thread at the
    /// time of the timer expiration).
    /// 
    /// Normal Timer thread priority is: Normal
    /// This timer's thread runs at:     Highest
    /// </summary>

    public class HighPriorityTimer : IDisposable
    {
        /// <summary>
        /// Milliseconds. Read on every cycle, so a change applies from the next sleep.
        /// </summary>
        public double Interval;

        public delegate void HighPriorityElapsedEventHandler(Object sender, DateTime signal_time);
        public event HighPriorityElapsedEventHandler Elapsed;

        public bool Enabled
        {
            // After a one-shot (non-AutoReset) timer fires, the state remains but its flag is off.
            // Enabled then reads false, and setting it true starts a new thread.
            get { return m_LoopState != null && m_LoopState.m_KeepRunning; }
            set
            {
                lock ( m_Lock )
                {
                    if ( (value == false)  &&
                         (m_LoopState != null)  &&
                         m_LoopState.m_KeepRunning )
                    {
                        // The old thread is not waited for; it exits after its current sleep and
                        // any Elapsed call.
                        m_LoopState.m_KeepRunning = false;
                        m_LoopState = null;
                    }
                    else
                        if ( (value == true) &&
                             (m_LoopState == null || !m_LoopState.m_KeepRunning) )
                        {
                            // Each start gets its own state object. A previous thread still
                            // sleeping keeps seeing its own cleared flag and exits rather than
                            // being revived.
                            m_LoopState = new _TimerLoopState();
                            m_LoopState.m_KeepRunning = true;
                            m_LoopState.m_TimerThread = new Thread(new ParameterizedThreadStart(_TimerLoop));
                            m_LoopState.m_TimerThread.Priority = ThreadPriority.Highest;
                            m_LoopState.m_TimerThread.Start( m_LoopState );
                        }
                }
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }

        public bool AutoReset;

        // A class to hold the mutable state of the timer, so a reference to
        // this state can be passed into the timer loop
        private class _TimerLoopState
        {
            public Thread m_TimerThread;
            public bool m_KeepRunning;
        }
        private object m_Lock = new object();
        private _TimerLoopState m_LoopState;

        void _TimerLoop(object timer_loop_state)
        {
           _TimerLoopState tls = (_TimerLoopState) timer_loop_state;

            while ( tls.m_KeepRunning )
            {
                // Sleep comes before the event, so the first Elapsed arrives one Interval after
                // enabling. Handler run time adds to each period.
                Thread.Sleep( TimeSpan.FromMilliseconds(Interval) );
                // Raised on the timer thread at Highest priority, not on the caller's thread.
                if (Elapsed != null)
                    Elapsed(this, DateTime.Now);

                lock (m_Lock)
                {
                    // With AutoReset false the loop ends after a single Elapsed.
                    if (AutoReset == false)
                        tls.m_KeepRunning = false;
                }
            }

            tls.m_TimerThread = null;
        }
    }
}
