/*
 * Holds items in three FIFO queues, one per priority, and hands them out in a weighted round-robin
 * so that lower priorities are not starved. Each priority has a reset count giving how many items
 * it may yield per cycle. SendMessage and RetrieveMessage share one lock, and RetrieveMessage uses
 * the current counters to pick a queue and counts them down, refilling them when a cycle ends.
 * Callers must check Count before RetrieveMessage, which throws on an empty pick.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.ServerUtilities.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// Prioritized queue implementation.  Three priorities, implemented like three queues.
    /// T is a generic type parameter.
    /// </summary>
    public class PrioritizedQueue<T>
    {
        protected Queue<T> m_QueueHigh = new Queue<T>();
        protected Queue<T> m_QueueNormal = new Queue<T>();
        protected Queue<T> m_QueueLow = new Queue<T>();

        /// <summary>
        /// Guards all three queues and the current counters, so choosing a queue, updating counters
        /// and dequeuing happen as one step.
        /// </summary>
        private object queueLock = new object();
        
        /// <summary>
        /// Turns left for each priority in the current cycle; RetrieveMessage counts them down, can
        /// push them to zero or below, and _ResetCounts refills them.
        /// </summary>
        protected int m_HighCurrentCounter;
        protected int m_NormalCurrentCounter;
        protected int m_LowCurrentCounter;

        private void _ResetCounts()
        {
            m_HighCurrentCounter = m_HighCounterReset;
            m_NormalCurrentCounter = m_NormalCounterReset;
            m_LowCurrentCounter = m_LowCounterReset;
        }

        protected ProcessingState m_State = ProcessingState.Stopped;
        protected int m_Timeout = Int32.MaxValue;
        /// <summary>
        /// Field initializers run before either constructor body, so the parameterless constructor
        /// resets the counters from these settings, while the three-argument constructor overwrites
        /// them first.
        /// </summary>
        protected int m_HighCounterReset = Intel.PerfTune.ServerUtilities.Properties.Settings.Default.DefaultHighPriorityQueueCounter;
        protected int m_NormalCounterReset = Intel.PerfTune.ServerUtilities.Properties.Settings.Default.DefaultNormalPriorityQueueCounter;
        protected int m_LowCounterReset = Intel.PerfTune.ServerUtilities.Properties.Settings.Default.DefaultLowPriorityQueueCounter;

        public PrioritizedQueue()
        {
            _ResetCounts(); // this uses the default values from the settings
        }

        /// <summary>
        /// The three counts set the per-cycle ratio, e.g. 3, 2, 1 yields up to three high, then two
        /// normal, then one low item per cycle.
        /// </summary>
        public PrioritizedQueue(int highPriorityCount, int normalPriorityCount, int lowPriorityCount)
        {
            m_HighCounterReset = highPriorityCount;
            m_NormalCounterReset = normalPriorityCount;
            m_LowCounterReset = lowPriorityCount;
            _ResetCounts(); // this should set the ratio of high, normal, low, each with their own counter
        }

        /// <summary>
        /// Clients call this when they want to add a new item to the queue.
        /// </summary>
        /// <param name="data">Message payload</param>
        /// <param name="priority">Priority</param>
        public void SendMessage(T data, MessagePriority priority)
        {
            Queue<T> inQueue;

            switch(priority)
            {
                case MessagePriority.High:
                    inQueue = m_QueueHigh;
                    break;
                case MessagePriority.Normal:
                    inQueue = m_QueueNormal;
                    break;
                case MessagePriority.Low:
                    inQueue = m_QueueLow;
                    break;
                // Any unrecognized priority is queued as normal.
                default:
                    inQueue = m_QueueNormal;
                    break;
            }
            lock(queueLock)
            {
                // The warning is only logged; the item is still enqueued, because there is no size
                // limit.
                if (inQueue.Count > 100)
                {
                    LoggerBase<Logger>.TraceError("Queue has more than 100 items: " + inQueue.Count);
                }
                inQueue.Enqueue(data);
            }

        }

        /// <summary>
        /// Uses the set counters to retrieve messages. 
        /// Expectes the calling method to determine if a message exists.
        /// </summary>
        public T RetrieveMessage()
        {
            Queue<T> inQueue;
            T data;

            lock(queueLock)
            {
                // Low is served only when high and normal each have no turns or no items. With
                // counts 3, 2, 1 and all queues full, the sequence is high three times, then
                // normal twice with high zeroed, then low once, where the low counter reaching 0
                // starts a new cycle.
                if ((m_HighCurrentCounter == 0 || m_QueueHigh.Count == 0)
                    && (m_NormalCurrentCounter == 0 || m_QueueNormal.Count == 0)
                    && m_QueueLow.Count > 0)
                {
                    //low queue -- handle, but set high and normal counter to ensure no confusion
                    m_HighCurrentCounter = 0;
                    m_NormalCurrentCounter = 0;
                    inQueue = m_QueueLow;

                    m_LowCurrentCounter--;
                    if(m_LowCurrentCounter == 0)
                    {
                        _ResetCounts();
                    }
                }
                else if ((m_HighCurrentCounter == 0 || m_QueueHigh.Count == 0) && m_QueueNormal.Count > 0)
                {
                    //handle normal queue, as above with low
                    m_HighCurrentCounter = 0;
                    inQueue = m_QueueNormal;

                    m_NormalCurrentCounter--;
                    // With no low items waiting, nothing else can end the cycle, so it is reset
                    // here once normal's turns are used up.
                    if(m_QueueLow.Count == 0 && m_NormalCurrentCounter <= 0)
                    {
                        _ResetCounts();
                    }
                }
                else
                {
                    // High is also the fallback when no other branch applies, including when every
                    // queue is empty, which reaches the throw below.
                    inQueue = m_QueueHigh;

                    m_HighCurrentCounter--;
                    // The cycle is only reset here when both lower queues are empty; otherwise
                    // high stays blocked until they get their turns.
                    if (m_QueueLow.Count == 0 && m_QueueNormal.Count == 0 && m_HighCurrentCounter <= 0)
                    {
                        _ResetCounts();
                    }
                }

                if(inQueue.Count > 0)
                {
                    data = inQueue.Dequeue();
                }
                else
                {
                    // The chosen queue can be empty when all queues are empty.
                    throw new ApplicationException("No items left to get from the queue.");
                }
            }

            return data;
        }

        public virtual int Count 
        { 
            get
            {
                int count = 0;

                try
                {
                    // Summed under the same lock so the total is consistent with concurrent sends
                    // and retrieves.
                    lock (queueLock)
                    {
                        count += m_QueueHigh.Count;
                        count += m_QueueNormal.Count;
                        count += m_QueueLow.Count;
                    }
                }
                catch (Exception ex)
                {
                    LoggerBase<Logger>.TraceError("Exception occurred trying to get the Count from Prioritized queue: " + ex.ToString());
                    throw ex;
                }

                return count;
            }
        }

    }
}
