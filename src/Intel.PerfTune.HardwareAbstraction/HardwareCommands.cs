using System;
using Intel.PerfTune.ServerUtilities;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.HardwareAbstraction
{
	/// <summary>
	/// Abstraction implementation for command and control of hardware device commands/state.
	/// </summary>
	public class HardwareCommandProcessor : IHWCommandProcessor
	{
		#region Communications
		/// <summary>
		/// Input queue for hardware abstraction layer requests
		/// </summary>
		protected PrioritizedQueue<IHardwareCommandMessage> m_HwAbstractionQueue;

		/// <summary>
		/// thread for HW Command processor loop.
		/// </summary>
		protected Thread m_MessageProcessorThread;

		/// <summary>
		/// flag to shutdown the processor thread.
		/// </summary>
		protected bool m_Shutdown;
		#endregion Communications

		#region "Overhead" Identifier bookkeeping
		/// <summary>
		/// Container for incomplete hardware commands already issue for which we have not heard response from driver.
		/// </summary>
		protected Dictionary<EventId, IHardwareCommandMessage> m_IncompleteCommandList;
		/// <summary>
		/// Shared lock for incomplete command list.
		/// </summary>
		protected object m_IncompleteCommandLock = new object();

		#endregion


		/// <summary>
		/// Exception handling function for notification of exception.
		/// </summary>
		protected ExceptionHandler m_VdExceptionHandler;

		#region constructor
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="vdExceptionHandler">Exception handler delegate</param>
		public HardwareCommandProcessor(ExceptionHandler vdExceptionHandler)
		{
			if (vdExceptionHandler == null)
			{
				throw new ArgumentNullException("vdExceptionHandler");
			}
			m_VdExceptionHandler = vdExceptionHandler;

			m_HwAbstractionQueue = new PrioritizedQueue<IHardwareCommandMessage>();

			// The processing thread starts inside the constructor, so messages can be sent as soon
			// as the object exists.
			m_MessageProcessorThread = new Thread(new ThreadStart(this._HwMessageProcessor));
			m_MessageProcessorThread.Name = "HardwareCommandProcessorThread";
			// The flag is cleared before Start, so the loop sees false on its first check.
			m_Shutdown = false;
			m_MessageProcessorThread.Start();
		}

		#endregion

		#region HW input communications queues



		/// <summary>
		/// Method to shutdown the HW Command processor.
		/// </summary>
		public void Shutdown()
		{
			bool returnval = false;
			// Setting the flag ends the loop only at its next check. A command already being
			// processed runs to completion first.
			m_Shutdown = true;
			// Stop the queue loop (and wait for it to quit):
			returnval = m_MessageProcessorThread.Join(250);
			// If the loop has not exited within 250 ms, the thread is aborted instead.
			if (!returnval)
			{
				// not a good situation, but oh well:
				m_MessageProcessorThread.Abort();
			}
		}

		/// <summary>
		/// Method for Managers to send a message to HW Abstraction.
		/// </summary>
		/// <param name="hwCmd">Command to be sent to the device.</param>
		/// <param name="priority">Message priority to use to send this message with.</param>
		public void SendMessage(IHardwareCommandMessage hwCmd, MessagePriority priority)
		{
			try
			{
				// Any queue failure is logged in full and then rethrown as a plain Exception
				// without the original as inner exception.
				m_HwAbstractionQueue.SendMessage(hwCmd, priority);
			}
			catch (Exception ex)
			{
				Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception occurred sending message to HW Abstraction queue: " + ex.ToString());
				throw new Exception("Could not send a message to the Hardware Abstraction Queue.");
			}
		}

		#endregion

		#region Hw Command Processing Loop
		/// <summary>
		/// Hardware Abstraction Queue Processor Loop
		/// </summary>
		protected void _HwMessageProcessor()
		{
			// This runs until m_Shutdown is set. Commands are processed one at a time on this
			// thread, so a slow command delays everything queued behind it.
			IHardwareCommandMessage msg;
			List<Exception> mddExceptionList = null;

			try
			{
				while (m_Shutdown == false)
				{
					// The list is recreated on each pass, so a logged failure carries only that
					// pass's exception.
					mddExceptionList = new List<Exception>();
					msg = null;

					// An empty queue is polled every 50 ms rather than waited on, and this polling
					// is what lets the loop notice m_Shutdown.
					if (m_HwAbstractionQueue.Count > 0)
					{
						try
						{
							// A message that does not implement IHardwareCommandProcessor makes
							// the cast throw. That failure is handled below like any other command
							// failure.
							msg = m_HwAbstractionQueue.RetrieveMessage();
							if (msg != null)
							{
								((IHardwareCommandProcessor)msg).ProcessHardwareCommand();
							}
							else
							{
								Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Null command found in HW Abstraction queue");
							}
						}
						catch (Exception ex)
						{
							// A failing command does not stop the loop. The exception goes to the
							// owner's handler with the message's ExceptionContext, or with null
							// when retrieval itself failed.
							Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception in HW Command processor: " + ex.ToString());
							// pass exception back to owner:
							if (m_VdExceptionHandler != null)
							{
								try
								{
									m_VdExceptionHandler(ex, msg != null ? msg.ExceptionContext : null);
								}
								catch (Exception vdex)
								{
									// report upwards what went wrong here:
									StringBuilder msgText = new StringBuilder();
									// When no message was retrieved, Int32.MinValue is reported as
									// the event id.
									msgText.AppendFormat(Properties.Resources.UnableToForwardResultError, (EventId)(msg != null ? msg.Id : Int32.MinValue));

									// What gets logged here is the handler's own exception, not
									// the command failure it was given.
									mddExceptionList.Add(vdex);
									Utilities.ExceptionHandling.Log(EventLogEntryType.Error, msgText.ToString(), mddExceptionList,
										Utilities.ExceptionHandling.DefaultAppName, Utilities.ExceptionHandling.DefaultFileName);
								}
							}
							else // If no error handle use, log instead:
							{
								StringBuilder msgText = new StringBuilder();
								msgText.AppendFormat(Properties.Resources.UnableToForwardResultError, (EventId)(msg != null ? msg.Id : Int32.MinValue));

								mddExceptionList.Add(ex);
								Utilities.ExceptionHandling.Log(EventLogEntryType.Error, msgText.ToString(), mddExceptionList,
									Utilities.ExceptionHandling.DefaultAppName, Utilities.ExceptionHandling.DefaultFileName);
							}
						}
					}
					else
					{
						// Sleep for a short while to give the system a break, just don't park this thread...
						Thread.Sleep(50);
					}
				}
				Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("************ EXITING HW Abstraction queue loop************");
			}
			catch (Exception ex)
			{
				// This is reached only when something outside the per-message catch throws. The
				// loop has ended at that point, so no further messages are processed.
				Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError(" ************* Exception occurred killing HW Abstraction Loop: " + ex.ToString());
				mddExceptionList.Add(ex);
				Utilities.ExceptionHandling.Log(
					EventLogEntryType.Error,
					Properties.Resources.UnexpectedError,
					mddExceptionList, 
					Utilities.ExceptionHandling.DefaultAppName, 
					Utilities.ExceptionHandling.DefaultFileName);
			}
		}
		#endregion

		#region Context Switch Response
		
		/// <summary>
		/// Queue of hardware responses to switch into the MDD context with.
		/// </summary>
		private static Queue<_RespondWithContextSwitch> _ResponseQueue = new Queue<_RespondWithContextSwitch>();

		/// <summary>
		/// Lock controlling access to the single, shared hw response queue
		/// </summary>
		private static object responseQueueLock = new object();

		/// <summary>
		/// True while a thread-pool worker is processing the response queue (guarded by responseQueueLock).
		/// </summary>
		private static bool _ResponseQueueActive = false;

		/// <summary>
		/// Callback to _ContextSwitchAndRespond until _ResponseQueue is empty.
		/// </summary>
		/// <param name="ignored">Unused.</param>
		private static void _ContextSwitchAndRespond(object ignored)
		{
			// This drains _ResponseQueue in FIFO order on a single thread-pool thread.
			// _ResponseQueueActive is cleared under the same lock that sees the queue empty. An
			// enqueue in RespondWithContextSwitch is therefore either picked up by this loop or
			// starts a new worker, never neither.
			try
			{
				while (true)
				{
					// The default value has a null Callback, so an item that fails to dequeue
					// invokes nothing.
					_RespondWithContextSwitch queueData = new _RespondWithContextSwitch();
					int current;

					lock (responseQueueLock)
					{
						current = _ResponseQueue.Count;
						if (current == 0)
						{
							_ResponseQueueActive = false;
							break;
						}
						try
						{
							// Count was checked under the same lock, so the queue cannot be empty
							// here. Any failure skips the item and continues.
							queueData = _ResponseQueue.Dequeue();
						}
						catch (Exception e)
						{
							queueData.Callback = null;
							Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception occurred in HW Abstraction response queue: " + e.ToString());
							continue;
						}
					}	// done with lock

					// Callbacks run outside the lock, so producers are not held up while one
					// executes. A callback that enqueues another response is picked up by this
					// same loop. A throwing callback is logged, and the loop moves on to the next
					// response.
					try
					{
						if (queueData.Callback != null)
						{
							queueData.Callback(queueData.Sender, queueData.Status, queueData.ReturnValue, queueData.ErrorInfo);
						}
					}
					catch (Exception e)
					{
						string msg = "EventId: " + queueData.EventId + " | ItemId: " + queueData.EventId + " | Status: " + queueData.Status;
						if(queueData.ReturnValue != null)
						{
							msg += " | Return Value: " + queueData.ReturnValue.ToString();
						}
						else
						{
							msg += " | Return Value: NULL";
						}

						Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception occurred in HW Abstraction executing callback in response queue: " + e.ToString());
					}
				}
			}
			catch (Exception e)
			{
				// If the loop itself fails, clearing the flag lets the next
				// RespondWithContextSwitch start a new worker. Items still queued wait until then.
				lock (responseQueueLock)
				{
					_ResponseQueueActive = false;
				}
				Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Unhandled Exception occurred in HW Abstraction response queue: " + e.ToString());
			}
		}

		/// <summary>
		/// lock to serialize access to processor state
		/// </summary>
		private static object contextLock = new object();

		/// <summary>
		/// Switch to MDD context and trigger the response callback for a prior hardware
		/// command. This will be done on the thread pool.
		/// </summary>
		/// <param name="callback">function to callback in response initial hardware command</param>
		/// <param name="sender">the HW command message which generated the response</param>
		/// <param name="Id">EventId for Data associated with result</param>
		/// <param name="status">Error status resulting from hardware command or response</param>
		/// <param name="ReturnValue">Value (or lack there-of) return for the response.</param>
		/// <param name="ErrorInfo">Exception describing information about a problem with the data for client</param>
		public static void RespondWithContextSwitch(HardwareCommandResponse callback, IHardwareCommandMessage sender, EventId Id, ErrorTypes status, object ReturnValue, Exception ErrorInfo)
		{
			// With no callback, a success is dropped silently. An error status or an exception is
			// thrown to the caller instead, since there is no other way to report it.
			if (callback == null)
			{
				if (status != ErrorTypes.None || ErrorInfo != null)
					throw new CommonDefs.HardwareException("No callback specified for reporting an error", ErrorInfo);
				else
					return;
			}

			bool needToStartQueue;
			lock (responseQueueLock)
			{
				needToStartQueue = !_ResponseQueueActive;
				// Add new item (to the end of the queue, FIFO) - this is always safe, because it's already locked:
				_ResponseQueue.Enqueue(new _RespondWithContextSwitch(callback, sender, Id, status, ReturnValue, ErrorInfo));
				// Only a caller that finds no active worker queues one. At most one worker drains
				// the queue at a time, so responses are delivered in order.
				if (needToStartQueue)
				{
					_ResponseQueueActive = true;
					// trigger response queue processing on a thread-pool thread
					// (if queue processing already in progress when "respond with context switch"
					// called, it will process this callback when it gets to it.)
					ThreadPool.QueueUserWorkItem(_ContextSwitchAndRespond);
				}
			}
		}
		#endregion Context Switch Response

		#region Helper Data Types
		/// <summary>
		/// Helper data type for holding items to send to the MDD response queue.
		/// </summary>
		private struct _RespondWithContextSwitch
		{
			/// <summary>
			/// Callback to trigger when switching context. This is a delegate of type HardwareCommandResponse
			/// </summary>
			public HardwareCommandResponse Callback;

			/// <summary>
			/// The hardware comand message that caused this response to be generated.
			/// </summary>
			public IHardwareCommandMessage Sender;

			/// <summary>
			/// Event id associated with this command and response.
			/// </summary>
			public EventId EventId;

			/// <summary>
			/// Status of the response.
			/// </summary>
			public ErrorTypes Status;

			/// <summary>
			/// Return value of the generated response.
			/// </summary>
			public object ReturnValue;

			/// <summary>
			/// Exception information of the generated response.
			/// </summary>
			public Exception ErrorInfo;

			/// <summary>
			/// Construct callback data for passing through the context switch.
			/// </summary>
			/// <param name="callback">callback to invoke in the MDD context</param>
			/// <param name="sender">the hardware command message that generated this response</param>
			/// <param name="Id">EventId associated with the original hardware command</param>
			/// <param name="status">Status of the response</param>
			/// <param name="ReturnValue">Return value generated by the response</param>
			/// <param name="ErrorInfo">Exception information generated by the response</param>
			public _RespondWithContextSwitch(HardwareCommandResponse callback, IHardwareCommandMessage sender, EventId Id, ErrorTypes status, object ReturnValue, Exception ErrorInfo)
			{
				this.Callback = callback;
				this.Sender = sender;
				this.EventId = Id;
				this.Status = status;
				this.ReturnValue = ReturnValue;
				this.ErrorInfo = ErrorInfo;
			}
		}
		#endregion Helper Data Types
	}

}
