using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.Utilities;

namespace Intel.PerfTune.RemotingServer
{
	/// <summary>
	/// Service interface that will be exposed. Hides any implementation details from the remoting channel.
	/// </summary>
	public class PerfTuneRemotingServer : MarshalByRefObject, IRemotingServer, IPerfTuneInitializer, IService, IRemotingClientTracking
	{
		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		public PerfTuneRemotingServer()
		{
		}
		#region Internal initialization handling

		/// <summary>
		/// Resets the phase table on every call. A channel failure is recorded as false in the
		/// finally block before the wrapping ApplicationException reaches the caller.
		/// </summary>
		public bool Start()
		{
			bool success = true;
			m_Status = new SerializableDictionary<_InitPhases, bool>();
			try
			{
				if (success)
				{
					this._CreateAndRegisterChannels();
				}
			}
			catch (Exception ex)
			{
				success = false;
				throw new ApplicationException("Remoting Server failed to create/register remoting channels", ex);
			}
			finally
			{
				m_Status[_InitPhases.Channels] = success;
			}
		
			if (!success) 
			{ 
				Stop();
			}

			return success;
		}

		public void Stop()
		{
			// Takes the client-tracking lock, so the channels are not torn down while a
			// registration or exit is being counted.
			lock (registeredProcesses)
			{
				try
				{
					// Channels are destroyed only if the last Start recorded that phase as
					// successful.
					if (m_Status[_InitPhases.Channels])
					{
						this._DestroyChannels();
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Failed to destroy registered channels", ex);
				}
			}				
		}	
		
		/// <summary>
		/// Only Channels is written in this class.
		/// </summary>
		private enum _InitPhases
		{
			Config,
			State,
			Channels
		}

		private Dictionary<_InitPhases, bool> Status
		{
			get { return (m_Status); }
		}

		private object m_Lock = new Object();
		private List<IpcChannel> m_Channels;
		private Dictionary<_InitPhases, bool> m_Status;
		#endregion

		#region Inter-process interface (remoting interface)
		/// <summary>
		/// Remoting singleton behind the well-known URI. Every remote IService call is forwarded to
		/// the IService resolved from IoC, which the server registers as this
		/// PerfTuneRemotingServer.
		/// </summary>
		private class ServiceInterface : MarshalByRefObject, IService
		{
			private IService service;

			/// <summary>
			/// Creates the SAO of IService.
			/// </summary>
			public ServiceInterface()
			{
				// Runs when remoting first activates the singleton. IService must already be
				// registered by then.
				service = IoC.Resolve<IService>();
			}

			/// <summary>
			/// Initializes the lifetime service.
			/// </summary>
			/// <returns>Null to indicate that the MarshalByRefObject object's lifetime should be controlled by the Singleton.</returns>
			public override object InitializeLifetimeService()
			{
				// A null lease means the singleton never expires, so client proxies stay valid for
				// as long as the server runs.
				return null; // Control the ownership of this object from the singleton
			}

			ITuning IService.Tuning
			{
				get { return service.Tuning; }
			}

			IMonitoring IService.Monitoring
			{
				get { return service.Monitoring; }
			}

			Intel.PerfTune.RemotingBoundary2.ITesting IService.Testing
			{
				get { return service.Testing; }
			}

			IProfileStore IService.ProfileStore
			{
				get { return service.ProfileStore; }
			}

			IProfileManager IService.ProfileManager
			{
				get { return service.ProfileManager; }
			}

			ICategories IService.Categories
			{
				get { return service.Categories; }
			}

			IPlatformInfo IService.PlatformInfo
			{
				get { return service.PlatformInfo; }
			}

			bool IService.Initialized
			{
				get { return service.Initialized; }
			}

			event EventHandler<InitializationStatusEventArgs> IService.InitializationStatus
			{
				// A remote subscriber's delegate is added to the server's own event, so it
				// receives the same progress, error and completion notices as local subscribers.
				add { service.InitializationStatus += value; }
				remove { service.InitializationStatus -= value; }
			}

			IList<string> IService.InitializationProgress
			{
				get { return service.InitializationProgress; }
			}

			IList<string> IService.InitializationErrors
			{
				get { return service.InitializationErrors; }
			}

			void IService.SetPreferences(uint processId, IList<CultureInfo> cultures)
			{
				service.SetPreferences(processId, cultures);
			}

			void IService.RegisterProcess(Int32 processId)
			{
				service.RegisterProcess(processId);
			}

			IDictionary<string, string> IService.Metadata
			{
				get { return service.Metadata; }
			}
		}

		#endregion

		/// <summary>
		/// Besides mapping PIDs to processes, this dictionary is the lock for both client lists,
		/// both client events and the channel teardown.
		/// </summary>
		private Dictionary<int, Process> registeredProcesses = new Dictionary<int, Process>();


		private void _CreateAndRegisterChannels()
		{
			// Clients must connect using the full type name of IService as the object URI.
			RemotingConfiguration.RegisterWellKnownServiceType(
				typeof(ServiceInterface),
				typeof(IService).ToString(),
				WellKnownObjectMode.Singleton);

			// Account names are localized, so the group is translated from the well-known SID at
			// run time instead of being written as a literal.
			SecurityIdentifier securityIdentiferSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

			m_Channels = new List<IpcChannel>();

			ListDictionary channelProperties = new ListDictionary();
			// Only accounts in the world group may connect.
			channelProperties[PerfTuneChannelConfig.authorizedGroupName] = securityIdentiferSid.Translate(typeof(System.Security.Principal.NTAccount)).ToString();
			channelProperties[PerfTuneChannelConfig.connectionTimeout] = PerfTuneChannelConfig.ConnectionTimeoutValue;
			channelProperties[PerfTuneChannelConfig.priority] = PerfTuneChannelConfig.PriorityValue;
			channelProperties[PerfTuneChannelConfig.secure] = PerfTuneChannelConfig.SecureValue;
			channelProperties[PerfTuneChannelConfig.suppressChannelData] = PerfTuneChannelConfig.SuppressChannelDataValue;
			channelProperties[PerfTuneChannelConfig.tokenImpersonationLevel] = PerfTuneChannelConfig.tokenImpersonationLevelValue;

			// Opens two channels, indexes 0 and 1; for example, channel 1 listens on PortNameValue
			// + PortNameSeparator + "1".
			int nMaxIndex = 1;
			for (int nIndex = 0; nIndex <= nMaxIndex; nIndex++)
			{
				// The same property dictionary is reused, so name and portName are overwritten on
				// each pass.
				channelProperties[PerfTuneChannelConfig.name] = nIndex.ToString();
				channelProperties[PerfTuneChannelConfig.portName] = new StringBuilder().AppendFormat("{0}{1}{2}", PerfTuneChannelConfig.PortNameValue, PerfTuneChannelConfig.PortNameSeparator, channelProperties[PerfTuneChannelConfig.name]).ToString();
				channelProperties[PerfTuneChannelConfig.typeFilterLevel] = PerfTuneChannelConfig.typeFilterLevelValue;
				// Other processes may also open this port name.
				channelProperties["exclusiveAddressUse"] = false;

				// the formatters get only their own property: Mono refuses properties a formatter does not know
				ListDictionary formatterProperties = new ListDictionary();
				formatterProperties[PerfTuneChannelConfig.typeFilterLevel] = PerfTuneChannelConfig.typeFilterLevelValue;
				BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
				// The server formatter receives the type filter level that controls which types it
				// will deserialize.
				BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider(formatterProperties, null);
				IpcChannel channel = new IpcChannel(channelProperties, clientProvider, serverProvider);
				// Boolean.Parse throws unless SecureValue reads "True" or "False"
				// (case-insensitive).
				ChannelServices.RegisterChannel(channel, Boolean.Parse(PerfTuneChannelConfig.SecureValue));
				// Only channels that registered without throwing are added to the list that
				// _DestroyChannels walks.
				m_Channels.Add(channel);
			}
		}

		[SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
		private void _DestroyChannels()
		{
			foreach (var channel in m_Channels)
			{
				// Each channel stops listening before it is unregistered.
				channel.StopListening(null);
				ChannelServices.UnregisterChannel(channel);
			}
			// After the list is cleared, a second call finds no channels to stop.
			m_Channels.Clear();
		}

		#region AllClientsUnregisteredEvent
		/// <summary>
		/// The public add and remove accessors take the registeredProcesses lock, so subscribing
		/// cannot interleave with a change in the client count.
		/// </summary>
		private event EventHandler AllClientsUnregisteredEvent;

		/// <summary>
		/// This event is raised when all clients are unregistered
		/// AtomicSubscribe(...) method removes need to call this event
		/// (otherwise we have problem - see PerfTuneLauncher constructor)
		/// left the event incase we need it one day
		/// </summary>
		public event EventHandler AllClientsUnregistered
		{
			[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
			add
			{
				lock (this.registeredProcesses)
				{
					this.AllClientsUnregisteredEvent += value;
				}
			}

			[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
			remove
			{
				lock (this.registeredProcesses)
				{
					this.AllClientsUnregisteredEvent -= value;
				}
			}
		}
		#endregion AllClientsUnregisteredEvent

		#region RemotingClientPresentEvent

		private event EventHandler RemotingClientPresentEvent;

		/// <summary>
		/// This event is raised when a remoting client registers (no notion of unregister)
		/// To unregister a system listener it is better to use AtomicSubscribe(...) method
		/// </summary>
		public event EventHandler RemotingClientPresent
		{
			[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
			add
			{
				lock (this.registeredProcesses)
				{
					this.RemotingClientPresentEvent += value;
				}
			}

			[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
			remove
			{
				lock (this.registeredProcesses)
				{
					this.RemotingClientPresentEvent -= value;
				}
			}
		}
		#endregion RemotingClientPresentEvent

		/// <summary>
		/// Used to atomically subscribe to RemotingClientPresentEvent and AllClientsUnregisteredEvent events
		/// This is required by PerfTuneLauncher that needs to get an atomic access to NumberOfRegisteredClients
		/// inner-process clients and external ("out of process") remoting clients
		/// and unsubscribe itself from AllClientsUnregisteredEvent in any ignificant time (since it subscribes
		/// to this event in constructor that is called from a user code)
		/// see PerfTuneLauncher constructor
		/// </summary>
		/// <param name="allClientsUnregisteredHandler">AllClientsUnregisteredEvent handler</param>
		/// <param name="remotingClientPresentHandler">RemotingClientPresentEvent handler</param>
		/// <returns>NumberOfRegisteredClients</returns>
		
		public int AtomicSubscribe(
			[SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers")] EventHandler allClientsUnregisteredHandler,
			[SuppressMessage("Microsoft.Security", "CA2109:ReviewVisibleEventHandlers")] EventHandler remotingClientPresentHandler)
		{
			int numberOfRegisteredClients = 0;
			// The subscription and the count are taken under one lock. If this returns 0, the next
			// registration raises RemotingClientPresent to the handler just added; if it returns
			// more than 0, the last unregistration raises AllClientsUnregistered to it.
			lock (this.registeredProcesses)
			{
				if (allClientsUnregisteredHandler != null)
				{
					// the event "Add" is locked and "allClientsUnregisteredHandler" is not null,
					// so if this part of code is executed the event will be subscribed certainly
					this.AllClientsUnregisteredEvent += allClientsUnregisteredHandler;
				}

				if(remotingClientPresentHandler != null)
				{
					// the event "Add" is locked and "remotingClientPresentHandler" is not null so
					// if this part of code is executed the event will be subscribed certainly
					this.RemotingClientPresentEvent += remotingClientPresentHandler;
				}

				// Monitor locks are re-entrant, so the nested lock in NumberOfRegisteredClients
				// does not block here.
				numberOfRegisteredClients = this.NumberOfRegisteredClients;
			}

			return numberOfRegisteredClients;
		}

		/// <summary>
		/// A number of (both external and inner) registered clients
		/// PerfTuneLuncher uses it in constructor to access the status of clients
		/// (if there are any clients that have started after creation of PerfTuneLuncher class)
		/// </summary>
		public int NumberOfRegisteredClients
		{
			get
			{
				int numberOfRegisteredClients = 0;
				lock (this.registeredProcesses)
				{
					// External client processes and inner-process clients count the same; 2
					// processes plus 1 inner client gives 3.
					numberOfRegisteredClients = this.registeredProcesses.Count + this.registeredInnerProcessClients.Count;
				}
				return numberOfRegisteredClients;
			}
		}

		/// <summary>
		/// Guarded by the registeredProcesses lock, not by its own.
		/// </summary>
		private List<Object> registeredInnerProcessClients = new List<Object>();

		/// <summary>
		/// Registers a PerfTune "inner-process" client
		/// </summary>
		/// <param name="client">The client to register.</param>
		
		public void RegisterInnerProcessClient([SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification="Supprses it for now, RP server needs a serious redesign")] object client)
		{
			Delegate[] systemHandlersList = null;
			bool raiseRemotingClientPresentEvent = false;

			lock (this.registeredProcesses)
			{
				// A duplicate, found by Equals, changes nothing and raises no event.
				if (this.registeredInnerProcessClients.Contains(client))
				{
					return;	 
				}

				Logger.Trace("PerfTuneRemotingServer->RegisterInnerProcessClient: Registering inner-process client {0}.",  client);
				// Checked before the Add, so the event fires only when the total goes from 0 to 1.
				if (this.registeredProcesses.Count == 0 && this.registeredInnerProcessClients.Count == 0)
				{
					Logger.Trace("PerfTuneRemotingServer->RegisterInnerProcessClient: First client registered.");

					raiseRemotingClientPresentEvent = true;
				}
				
				this.registeredInnerProcessClients.Add(client);

				if (raiseRemotingClientPresentEvent && this.RemotingClientPresentEvent != null)
				{
					// The invocation list is copied under the lock, and the handlers run after the
					// lock is released.
					systemHandlersList = this.RemotingClientPresentEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler handler = null;
				foreach (Delegate d in systemHandlersList)
				{
					try
					{
						handler = d as EventHandler;
						// Each handler is called on its own, so one that throws does not stop the
						// rest.
						handler(this, new EventArgs());
					}
					catch
					{
						//remove the handler because the event is not supported
						lock (this.registeredProcesses)
						{
							// A handler that throws is dropped and will not be called again.
							this.RemotingClientPresentEvent -= handler;
						}
					}
				}
			}
		}

		/// <summary>
		/// See RegisterInnerProcessClient
		/// </summary>
		/// <param name="client"></param>
		
		public void UnregisterInnerProcessClient([SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification="Supprses it for now, RP server needs a serious redesign")] Object client)
		{
			Delegate[] systemHandlersList = null;
			bool raiseAllClientsUnregisteredEvent = false;

			lock (this.registeredProcesses)
			{
				Logger.Trace("PerfTuneRemotingServer->UnregisterInnerProcessClient: Unregistering inner-process client {0}.", client);
				// Removing a client that is not in the list leaves the list unchanged.
				this.registeredInnerProcessClients.Remove(client);

				if (this.registeredProcesses.Count == 0 && this.registeredInnerProcessClients.Count == 0)
				{
					Logger.Trace("PerfTuneRemotingServer->UnregisterInnerProcessClient: All clients have been unregistered.");

					raiseAllClientsUnregisteredEvent = true;
				}

				if (raiseAllClientsUnregisteredEvent && this.AllClientsUnregisteredEvent != null)
				{
					systemHandlersList = this.AllClientsUnregisteredEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler handler = null;
				foreach (Delegate d in systemHandlersList)
				{
					try
					{
						handler = d as EventHandler;
						handler(this, new EventArgs());
					}
					catch
					{
						//remove the handler because the event is not supported anymore
						lock (this.registeredProcesses)
						{
							this.AllClientsUnregisteredEvent -= handler;
						}
					}
				}
			}
		}

		/// <summary>
		/// see IService property Tuning for documentation.
		/// </summary>
		public ITuning Tuning
		{
			get
			{
				// Returns null until CompleteInitialization has run. The same rule holds for
				// Monitoring, Testing, PlatformInfo, ProfileStore and ProfileManager.
				return (this.initialized
					? IoC.Resolve<ITuning>()
					: null);
			}
		}

		/// <summary>
		/// see IService property Monitoring for documentation.
		/// </summary>
		public IMonitoring Monitoring
		{
			get
			{
				return (this.initialized
					? IoC.Resolve<IMonitoring>()
					: null);
			}
		}

		/// <summary>
		/// see IService property Testing for documentation.
		/// </summary>
		public ITesting Testing
		{
			get
			{
				return (this.initialized
					? IoC.Resolve<ITesting>()
					: null);
			}
		}

		/// <summary>
		/// see IService property PlatformInfo for documentation.
		/// </summary>
		public IPlatformInfo PlatformInfo
		{
			get
			{
				return (this.initialized
					? IoC.Resolve<IPlatformInfo>()
					: null);
			}
		}

		/// <summary>
		/// see IService property ProfileStore for documentation.
		/// </summary>
		public IProfileStore ProfileStore
		{
			get
			{
				return (this.initialized
					? IoC.Resolve<IProfileStore>()
					: null);
			}
		}

		/// <summary>
		/// see IService property ProfileManager for documentation.
		/// </summary>
		public IProfileManager ProfileManager
		{
			get
			{
				return (this.initialized
					? IoC.Resolve<IProfileManager>()
					: null);
			}
		}

		/// <summary>
		/// see IService property Categories for documentation.
		/// </summary>
		public ICategories Categories
		{
			get
			{
				// Always throws, including for remote callers that reach it through
				// ServiceInterface.
				throw new NotSupportedException("Categories are not supported by this server.");
			}
		}

		private bool initialized;

		/// <summary>
		/// see IService property Initialized for documentation.
		/// </summary>
		public bool Initialized
		{
			get { return (this.initialized); }
		}

		#region IPerfTuneInitializer Members

		/// <summary>
		/// Has its own lock, separate from the client-tracking lock, so status notices do not wait
		/// on client registration.
		/// </summary>
		private EventHandler<InitializationStatusEventArgs> initStatusEvent;

		/// <summary>
		/// see IService event InitializationStatus for documentation.
		/// </summary>
		public event EventHandler<InitializationStatusEventArgs> InitializationStatus
		{
			add
			{
				lock (this.initStatusLock)
				{
					this.initStatusEvent += value;
				}
			}

			remove
			{
				lock (this.initStatusLock)
				{
					this.initStatusEvent -= value;
				}
			}
		}
		private object initStatusLock = new object();

		void IPerfTuneInitializer.CompleteInitialization()
		{
			Logger.Trace("PerfTuneRemotingServer->CompleteInitialization: Initialization complete.");
			// clear the initProgress list if we're all done; we won't need it any more
			lock (this.initProgress)
			{
				// Progress messages are dropped once initialization completes; initErrors is kept.
				initProgress.Clear();
			}

			// mark as ready
			this.initialized = true;

			// izit safe to invoke the events?
			Delegate[] systemHandlersList = null;
			// Initialized is already true when handlers run, so a handler that resolves Tuning or
			// another service receives the real object.
			lock (this.initStatusLock)
			{
				if (this.initStatusEvent != null)
				{
					systemHandlersList = this.initStatusEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler<InitializationStatusEventArgs> handler = null;
				// Completion is sent with isComplete true, no error and a null message, and one
				// args object is shared by all handlers.
				InitializationStatusEventArgs statusArgs = new InitializationStatusEventArgs(
					/*isComplete*/ true,
					/*occurredError*/ false,
					/*message*/ null);
				foreach (Delegate d in systemHandlersList)
				{
					// invoke all individually
					try
					{
						handler = d as EventHandler<InitializationStatusEventArgs>;
						handler(this, statusArgs);
					}
					catch
					{
						// remove the subscription, since it's obviously dead
						lock (this.initStatusLock)
						{
							this.initStatusEvent -= handler;
						}
					}
				}
			}
		}

		void IPerfTuneInitializer.UpdateProgress(string progress)
		{
			Logger.Trace("PerfTuneRemotingServer->UpdateProgress: {0}", progress);
			// add the information
			lock (this.initProgress)
			{
				// Every message is also kept in the list, so a client that subscribes late can
				// read the history from InitializationProgress.
				this.initProgress.Add(progress);
			}

			// izit safe to invoke the events?
			Delegate[] systemHandlersList = null;
			lock (this.initStatusLock)
			{
				if (this.initStatusEvent != null)
				{
					systemHandlersList = this.initStatusEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler<InitializationStatusEventArgs> handler = null;
				InitializationStatusEventArgs statusArgs = new InitializationStatusEventArgs(
					/*isComplete*/ false,
					/*occurredError*/ false,
					/*message*/ progress);
				foreach (Delegate d in systemHandlersList)
				{
					// invoke all individually
					try
					{
						handler = d as EventHandler<InitializationStatusEventArgs>;
						handler(this, statusArgs);
					}
					catch
					{
						// remove the subscription, since it's obviously dead
						lock (this.initStatusLock)
						{
							this.initStatusEvent -= handler;
						}
					}
				}
			}
		}

		void IPerfTuneInitializer.UpdateError(string error)
		{
			Logger.TraceError("PerfTuneRemotingServer->UpdateError: {0}", error);
			// add the information
			lock (this.initErrors)
			{
				// Errors are never cleared. RegisterProcess looks here for "AppMutexNotAcquired",
				// so that text must match what the initializer reports.
				this.initErrors.Add(error);
			}

			// izit safe to invoke the events?
			Delegate[] systemHandlersList = null;
			lock (this.initStatusLock)
			{
				if (this.initStatusEvent != null)
				{
					systemHandlersList = this.initStatusEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler<InitializationStatusEventArgs> handler = null;
				InitializationStatusEventArgs statusArgs = new InitializationStatusEventArgs(
					/*isComplete*/ false,
					/*occurredError*/ true,
					/*message*/ error);
				foreach (Delegate d in systemHandlersList)
				{
					// invoke all individually
					try
					{
						handler = d as EventHandler<InitializationStatusEventArgs>;
						handler(this, statusArgs);
					}
					catch
					{
						// remove the subscription, since it's obviously dead
						lock (this.initStatusLock)
						{
							this.initStatusEvent -= handler;
						}
					}
				}
			}
		}

		IDictionary<string, string> IPerfTuneInitializer.Metadata
		{
			get { return (this.metadata); }
		}

		private List<string> initProgress = new List<string>();
		private List<string> initErrors = new List<string>();
		private Dictionary<string, string> metadata = new Dictionary<string, string>();

		#endregion
		
		#region IService Members

		/// <summary>
		/// see IService event InitializationStatus for documentation.
		/// </summary>
		public IList<string> InitializationProgress
		{
			get
			{
				// Returns the live list. A List<string> is serializable rather than a
				// MarshalByRefObject, so remote callers receive a copy.
				return (this.initProgress);
			}
		}

		/// <summary>
		/// see IService event InitializationStatus for documentation.
		/// </summary>
		public IList<string> InitializationErrors
		{
			get
			{
				return (this.initErrors);
			}
		}

		/// <summary>
		/// see IService method SetPreferences for documentation.
		/// </summary>
		/// <param name="processId"></param>
		/// <param name="cultures"></param>
		
		public void SetPreferences(uint processId, IList<CultureInfo> cultures)
		{
			// Always throws; the arguments are not read.
			throw new NotSupportedException("Setting preferences is not supported by this server.");
		}

		/// <summary>
		/// see IService method RegisterProcess for documentation.
		/// </summary>
		/// <param name="processId"></param>
		
		[SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
		public void RegisterProcess(Int32 processId)
		{
			Delegate[] systemHandlersList = null;
			bool raiseRemotingClientPresentEvent = false;

			lock (this.registeredProcesses)
			{
				// A PID that is already registered returns before any lookup, lock or event.
				if (this.registeredProcesses.ContainsKey(processId))
				{
					// no point registering it again
					return;
				}

				// Throws if no process with this ID is running, before any state changes.
				Process aClientProc = Process.GetProcessById(processId);
				bool mutexNotAcquired = false;

				Logger.Trace("PerfTuneRemotingServer->RegisterProcess: Registering process ID {0}", processId);

				// we do some locking to avoid exceptions trying to clear the list while the client is attempting to check it
				lock (this.initErrors)
				{
					// Takes the initErrors lock because UpdateError may be appending to the list
					// at the same time.
					mutexNotAcquired = this.initErrors.Contains("AppMutexNotAcquired");
				}
				// The caller gets PerfTuneAppMutexNotAcquiredException and is not registered.
				if (mutexNotAcquired)
				{
					// we failed to acquire the mutex earlier; once this function exits the process will be
					// terminated, but in a possibly non-standard manner
					// thus, at this point we should shut down the server such that it will exit soon

					// show a warning in the log
					Logger.TraceWarn("A client has attempted to connect, and has been given an exception regarding the inavailability of the application mutex.");
					Logger.TraceWarn("The service will now be stopped.");

					// create a thread to kill the process
					Thread th = new Thread(new ThreadStart(this.InvokeMutexAcqusitionFailure));
					// The callback runs on its own thread, so this call can still throw to the
					// client while the failure handling proceeds.
					th.Start();

					// and finally, throw an exception
					throw new PerfTuneAppMutexNotAcquiredException();
				}

				// Each registered process takes one AcquireLock, matched by one ReleaseLock in
				// ClientProcessExited.
				PerfTuneAppMutex.AcquireLock();
				// Exited is raised only when EnableRaisingEvents is true.
				aClientProc.EnableRaisingEvents = true;
				aClientProc.Exited += new EventHandler(this.ClientProcessExited);

				// Checked before the Add, so RemotingClientPresent fires only on the transition
				// from 0 to 1 total clients.
				if (this.registeredProcesses.Count == 0 && this.registeredInnerProcessClients.Count == 0)
				{
					Logger.Trace("PerfTuneRemotingServer->RegisterProcess: First client registered.");

					raiseRemotingClientPresentEvent = true;
				}

				this.registeredProcesses.Add(processId, aClientProc);

				if (raiseRemotingClientPresentEvent && this.RemotingClientPresentEvent != null)
				{
					systemHandlersList = this.RemotingClientPresentEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler handler = null;
				foreach (Delegate d in systemHandlersList)
				{
					try
					{
						handler = d as EventHandler;
						handler(this, new EventArgs());
					}
					catch
					{
						//remove the handler because the event is not supported
						lock (this.registeredProcesses)
						{
							this.RemotingClientPresentEvent -= handler;
						}
					}
				}
			}
		}

		/// <summary>
		/// see IService property Metadata for documentation.
		/// </summary>
		public IDictionary<string, string> Metadata
		{
			get
			{
				return (this.metadata);
			}
		}

		// called by a thread started by RegisterProcess
		private void InvokeMutexAcqusitionFailure()
		{
			PerfTuneAppMutex.InvokeLockAcquisitionCallback();
		}

		private void ClientProcessExited(object sender, EventArgs e)
		{
			Delegate[] systemHandlersList = null;
			bool raiseAllClientsUnregisteredEvent = false;

			lock (this.registeredProcesses)
			{
				Process clientProcess = sender as Process;
				// The sender is the Process whose Exited handler was attached in RegisterProcess.
				int clientProcessID = clientProcess.Id;

				Logger.Trace("PerfTuneRemotingServer->ClientProcessExited: Process exiting notification received for PID {0}", clientProcessID);

				// Removed by PID, so a later RegisterProcess with the same PID registers it again.
				this.registeredProcesses.Remove(clientProcessID);

				if (this.registeredProcesses.Count == 0 && this.registeredInnerProcessClients.Count == 0)
				{
					Logger.Trace("PerfTuneRemotingServer->ClientProcessExited: All clients have been unregistered.");

					raiseAllClientsUnregisteredEvent = true;
				}

				// Released for each exiting process, matching the AcquireLock taken when it
				// registered.
				PerfTuneAppMutex.ReleaseLock();

				if (raiseAllClientsUnregisteredEvent && this.AllClientsUnregisteredEvent != null)
				{
					systemHandlersList = this.AllClientsUnregisteredEvent.GetInvocationList();
				}
			}
			if (systemHandlersList != null && systemHandlersList.Length > 0)
			{
				EventHandler handler = null;
				foreach (Delegate d in systemHandlersList)
				{
					try
					{
						handler = d as EventHandler;
						handler(this, new EventArgs());
					}
					catch
					{
						//remove the handler because the event is not supported anymore
						lock (this.registeredProcesses)
						{
							this.AllClientsUnregisteredEvent -= handler;
						}
					}
				}
			}
		}

		#endregion
	}
}
