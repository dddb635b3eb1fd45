/*
 * Keeps one static TCP session with a master server. Start stores the adapter and connects;
 * received bytes become commands whose handlers call back into the internal methods, and public
 * calls send host, registration and matchmaking requests. Status moves from None to Connecting,
 * then to Connected when the server's greeting arrives, and a lost connection moves to Restoring
 * and reconnects. Requests made while connecting are stored and replayed once the greeting
 * arrives. Results are queued as events and raised only from Update, which also retries
 * connections and sends the periodic requests, so Update must be called regularly after Start.
 */
#define MP_LOGGER_ENABLE

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Net.Sockets;

using SM_MasterServerCommands;
using SM_NetworkCore;
using SM_Core;

namespace SM_MasterServer
{
	public class MasterServerClient 
	{
		public enum Status
		{
			None,
			Connected,
			Connecting,
			Restoring,
		};

		/// <summary>
		/// Non-null once a TCP socket was created, even before the greeting; Update uses it to
		/// choose between retrying and the periodic requests, while Send still needs Connected.
		/// </summary>
		private static Socket sm_socket = null;

		/// <summary>
		/// Last host list from the server, locked on each access because answers and closes change
		/// it on the socket's thread while PollHostList reads it.
		/// </summary>
		private static List<HostInfo> sm_hostList = null;

		/// <summary>
		/// Set once a registration is sent while Connected; while set, Update sends player count
		/// and limit every HostDataUpdateTime.
		/// </summary>
		private static bool sm_currentlyHost = false;

		/// <summary>
		/// Time in deltaTime's unit since the last request or attempt. A period is subtracted
		/// rather than the timer zeroed, so remainders carry: with a period of 3 and a total of
		/// 3.4, one send happens and 0.4 remains.
		/// </summary>
		private static float sm_lastUpdateHostList = 0;
		private static float sm_lastUpdateHostData = 0;
		private static float sm_lastReconnect = 0;
		/// <summary>
		/// Set by StartRequiringHostList and cleared by StopRequiringHostList or Stop; it gates the
		/// periodic host-list request in Update.
		/// </summary>
		private static bool sm_needUpdateHostList = false;
        /// <summary>
        /// Gate for search results: HostsFound, GameFound and GameNotFound queue nothing while it
        /// is clear, and FindGameByPing sends only while it is set. FindGame sets it and
        /// CanselFindGame clears it.
        /// </summary>
        private static bool sm_findingGame = false;

		/// <summary>
		/// Events raised by network callbacks wait here and are drained at the start of Update, so
		/// subscribers never run inside a receive callback. The callbacks enqueue on the socket's
		/// thread while Update dequeues on the game's, so the queue is a concurrent one.
		/// </summary>
		private static ConcurrentQueue<Action> sm_shouldCalled = null;

        /// <summary>
        /// Requests made while Connecting or Restoring, replayed by OnConnectedToServer after the
        /// status becomes Connected. A newer call replaces an older one, and TryRelease drops both,
        /// so they do not survive a closed socket.
        /// </summary>
        private static Action sm_shouldRegisterHost = null;
		private static Action sm_shouldFindHost = null;

		/// <summary>
		/// Backing delegates of the public events below; they are raised only from actions that
		/// Update takes off the queue.
		/// </summary>
		private static Action sm_eventClientStarted;
		private static Action sm_eventClientRestored;
		private static Action sm_eventClientStopped;
		private static Action sm_eventConnectionLost;
		private static Action<string> sm_eventRegisterHostSuccess;
		private static Action sm_eventRegisterHostReject;
		private static Action<HostInfo> sm_eventGameFound;
		private static Action<List<IpAddres>> sm_eventHostsFound;
		private static Action sm_eventGameNotFound;
		private static Action sm_eventOldVersion;
		
		/// <summary>
		/// Game-side numbers read when sending: game type for host-list and search requests, and
		/// player count and limit for host updates.
		/// </summary>
		public interface IAdapter
		{
			int GetPlayersCount();
			int GetPlayersLimit();
			int GetCurrentGameType();
		};

		/// <summary>
		/// Read at each use, so a new IpAddress or Port takes effect on the next connect attempt;
		/// the times are compared with sums of Update's deltaTime.
		/// </summary>
		public static string IpAddress { get; set; }
		public static int Port { get; set; }
		public static float HostListUpdateTime { get; set; }
		public static float HostDataUpdateTime { get; set; }
		public static float ReconnectTime { get; set; }
		public static float ServerTimeout { get; set; }

		/// <summary>
		/// Set by Start. Update, the find calls and StartRequiringHostList read it, so they need
		/// Start to have run first.
		/// </summary>
		public static IAdapter Adapter { get; private set; }
		public static Status ClientStatus { get; private set; }
		/// <summary>
		/// The current connection, null after TryRelease. Handlers compare an incoming command's
		/// connection with it, so commands from a released connection are rejected.
		/// </summary>
		internal static ClientInfo ClientInfo { get; set; }

		/// <summary>
		/// Subscribers are called from Update, on the thread that calls it, and never from the
		/// socket's callbacks.
		/// </summary>
		public static event Action EventClientStarted
		{
			add { sm_eventClientStarted += value; }
			remove { sm_eventClientStarted -= value; }
		}
		
		public static event Action EventClientRestored
		{
			add { sm_eventClientRestored += value; }
			remove { sm_eventClientRestored -= value; }
		}
		
		public static event Action EventClientStopped
		{
			add { sm_eventClientStopped += value; }
			remove { sm_eventClientStopped -= value; }
		}
		
		public static event Action EventConnectionLost
		{
			add { sm_eventConnectionLost += value; }
			remove { sm_eventConnectionLost -= value; }
		}		
		
		public static event Action<string> EventRegisterHostSuccess
		{
			add { sm_eventRegisterHostSuccess += value; }
			remove { sm_eventRegisterHostSuccess -= value; }
		}
		
		public static event Action EventRegisterHostReject
		{
			add { sm_eventRegisterHostReject += value; }
			remove { sm_eventRegisterHostReject -= value; }
		}
		
		public static event Action<HostInfo> EventGameFound
		{
			add { sm_eventGameFound += value; }
			remove { sm_eventGameFound -= value; }
		}
		
		public static event Action<List<IpAddres>> EventHostsFound
		{
			add { sm_eventHostsFound += value; }
			remove { sm_eventHostsFound -= value; }
		}
		
		public static event Action EventGameNotFound
		{
			add { sm_eventGameNotFound += value; }
			remove { sm_eventGameNotFound -= value; }
		}	
		
		public static event Action EventOldVersion
		{
			add { sm_eventOldVersion += value; }
			remove { sm_eventOldVersion -= value; }
		}	
		
		/// <summary>
		/// Runs before first use. It creates the list and queue the callbacks need, loads the
		/// command descriptions, passes this assembly to CmdDesc.LoadHandlers, and sets the default
		/// address and timings. Status is already None by default, so SetStatus logs nothing here.
		/// </summary>
		static MasterServerClient()
		{
			Logger.AddDebugLayer("MS.Error");

			sm_hostList = new List<HostInfo>();
			sm_shouldCalled = new ConcurrentQueue<Action>();

			SetStatus(Status.None);

			CmdDesc.LoadDescs(new MasterServerCommands());
			CmdDesc.LoadHandlers(Assembly.GetExecutingAssembly());

			IpAddress = "127.0.0.1";
			Port = 25001;
			HostListUpdateTime = 3;
			HostDataUpdateTime = 3;
			ReconnectTime = 3;
			ServerTimeout = 5;

			ClientStatus = Status.None;
            sm_findingGame = false;
		}

		/// <summary>
		/// A running session is stopped first, which closes its socket and queues
		/// EventClientStopped. One connect is tried at once; on failure the status stays Connecting
		/// and Update retries.
		/// </summary>
		public static void Start(IAdapter adapter)
		{
			Adapter = adapter;
			LogGeneral("Start connecting to MasterServer. Ip=" + IpAddress + "; Port=" + Port);

			if (GetStatus() != Status.None)
				Stop();

			SetStatus(Status.Connecting);
			ConnectToServer();
		}

		/// <summary>
		/// Call every frame with the elapsed time: it raises queued events, then either retries
		/// connecting or sends any periodic requests that are due. Example: with ReconnectTime 3
		/// and deltaTime 1, a connect is tried on every third call while no socket exists.
		/// </summary>
		public static void Update(float deltaTime)
		{
			// Entries may be null (an event with no subscribers was queued), so each one is
			// checked before it is called. Queued events are raised with or without a socket, so
			// a stop or a lost connection is heard at once.
			Action action;
			while (sm_shouldCalled.TryDequeue(out action))
			{
				if (action != null)
					action();
			}

			// While not connected, only the reconnect timer advances; periodic requests wait until
			// a socket exists.
			if (sm_socket == null)
			{
				if(GetStatus() == Status.Connecting || GetStatus() == Status.Restoring)
				{
					sm_lastReconnect += deltaTime;
					if (sm_lastReconnect >= ReconnectTime) 
					{
						LogConnection("Try connect to server...");
						ConnectToServer();
						sm_lastReconnect -= ReconnectTime;
					}
				}

				return;
			}

			// Both timers run whenever a socket exists, whatever the flags; StartRequiringHostList
			// resets its timer before use.
			sm_lastUpdateHostList += deltaTime;
			sm_lastUpdateHostData += deltaTime;
			if (sm_needUpdateHostList && sm_lastUpdateHostList >= HostListUpdateTime)
			{
				LogGeneral("Send request for host list with name '" + Adapter.GetCurrentGameType() + "'");
				var cmd = CmdDesc.Get<CmdRequestHostListDesc>();
				cmd.GameType = Adapter.GetCurrentGameType();
				Send(cmd);

				sm_lastUpdateHostList -= HostListUpdateTime;
			}

			if (sm_currentlyHost && sm_lastUpdateHostData >= HostDataUpdateTime)
			{
				var cmd = CmdDesc.Get<CmdUpdateHostDesc>();
				cmd.PlayersCount = Adapter.GetPlayersCount();
				cmd.PlayersLimit = Adapter.GetPlayersLimit();
				Send(cmd);

				sm_lastUpdateHostData -= HostDataUpdateTime;
			}
		}

		/// <summary>
		/// TryRelease runs even when the status is already None, so a leftover socket is closed;
		/// clearing the flags and queuing the stopped event happen only on a real change.
		/// </summary>
		public static void Stop()
		{
			LogGeneral("Stopping connection with MasterServer");
			TryRelease();

			if (GetStatus() == Status.None)
				return;

			SetStatus(Status.None);

			StopRequiringHostList();
			sm_currentlyHost = false;

			// Queued rather than invoked, so listeners hear of the stop on the next Update.
			sm_shouldCalled.Enqueue(sm_eventClientStopped);
		}

		/// <summary>
		/// The search flag is set in every status, so results are accepted until CanselFindGame.
		/// While connecting, the call is stored with its arguments and re-entered after the
		/// greeting, when the status is Connected and it sends.
		/// </summary>
		public static void FindGame(int mpuID, string mpuToken)
        {
            sm_findingGame = true;
			switch (GetStatus())
			{
                case Status.None:
					{
						LogGeneral("Can't find host. Not connected to MasterServer");
					}
					break;
                case Status.Connected:
					{
						LogGeneral("Find host on MasterServer");

						var cmd = CmdDesc.Get<CmdFindGameDesc>();
						cmd.MpuID = mpuID;
						cmd.MpuToken = mpuToken;
						cmd.GameType = Adapter.GetCurrentGameType();
						Send(cmd);

						sm_shouldFindHost = null;
					}
					break;
				case Status.Connecting:
				case Status.Restoring:
					{
						LogGeneral("Can't find host while connecting to MasterServer. Host was registered after automaticly");
						sm_shouldFindHost = () => FindGame(mpuID, mpuToken);
					}
					break;
			}
		}

         /// <summary>
         /// Does nothing unless FindGame set the search flag and no CanselFindGame followed. Hosts
         /// and PingTime are filled in one pass over the dictionary, so entry i of each list pairs
         /// a host with its ping. The deferred call keeps the same dictionary object, so changes
         /// made to it before replay are sent.
         /// </summary>
         public static void FindGameByPing(int mpuID, string mpuToken, Dictionary<IpAddres, int> pingData)
         {
             if (sm_findingGame)
             {
                 switch (GetStatus())
                 {
                     case Status.None:
                         {
                             LogGeneral("Can't find host. Not connected to MasterServer");
                         }
                         break;
                     case Status.Connected:
                         {
                             LogGeneral("Find host on MasterServer, mpuToken " + mpuToken);

                             var cmd = CmdDesc.Get<CmdFindGameByPingDesc>();
                             cmd.MpuID = mpuID;
                             cmd.MpuToken = mpuToken;
                             cmd.GameType = Adapter.GetCurrentGameType();
                             cmd.HostCount = pingData.Count;
                             cmd.Hosts.Clear();
                             foreach (var data in pingData)
                             {
                                 cmd.Hosts.Add(data.Key);
                                 cmd.PingTime.Add(data.Value);
                             }
                             Send(cmd);

                             sm_shouldFindHost = null;
                         }
                         break;
                     case Status.Connecting:
                     case Status.Restoring:
                         {
                             LogGeneral("Can't find host while connecting to MasterServer. Host was registered after automaticly");
                             sm_shouldFindHost = () => FindGameByPing(mpuID, mpuToken, pingData);
                         }
                         break;
                 }
             }
         }

        /// <summary>
        /// Clears only local state: later results are dropped and a stored search is forgotten;
        /// nothing is sent to the server.
        /// </summary>
        public static void CanselFindGame()
        {
            sm_findingGame = false;
            sm_shouldFindHost = null;
        }

		/// <summary>
		/// Follows the same pattern as FindGame; sm_currentlyHost is set only after the send, and
		/// that starts the periodic host updates in Update.
		/// </summary>
		public static void RegisterHost(HostInfo hostInfo)
		{
			switch (GetStatus())
			{
				case Status.None:
					{
						LogGeneral("Can't register host. Not connected to MasterServer");
					}
					break;
				case Status.Connected:
					{
						LogGeneral("Register host on MasterServer");

						var cmd = CmdDesc.Get<CmdRegisterHostDesc>();
						cmd.HostInfo = hostInfo;
						Send(cmd);

						sm_currentlyHost = true;
						sm_shouldRegisterHost = null;
					}
					break;
				case Status.Connecting:
				case Status.Restoring:
					{
						LogGeneral("Can't register host while connecting to MasterServer. Host was registered after automaticly");
						sm_shouldRegisterHost = () => RegisterHost(hostInfo);
					}
					break;
			}
		}

		/// <summary>
		/// The flags are cleared first, so Update stops host updates even when Send rejects the
		/// command for not being Connected.
		/// </summary>
		public static void UnregisterHost()
		{
			LogGeneral("UnregisterHost");

			sm_currentlyHost = false;
			sm_shouldRegisterHost = null;

			var cmd = CmdDesc.Get<CmdUnregisterHostDesc>();
			Send(cmd);
		}

		/// <summary>
		/// Setting the timer to the full period makes the first request go out on the next Update
		/// that has a socket. It needs Start first, because the log line reads Adapter.
		/// </summary>
		public static void StartRequiringHostList()
		{
			LogGeneral("Start requiring host list for '" + Adapter.GetCurrentGameType() + "'");
			sm_lastUpdateHostList = HostListUpdateTime;
			sm_needUpdateHostList = true;
		}

		public static void StopRequiringHostList()
		{
			LogGeneral("Stop requiring host list");
			sm_needUpdateHostList = false;
		}

		public static HostInfo[] PollHostList()
		{
			LogGeneral("PollHostList");
			// A copy is returned, so callers can keep it after the next list replaces the
			// contents. The list is locked, since answers replace it on the socket's thread.
			lock (sm_hostList)
				return sm_hostList.ToArray();
		}

		/// <summary>
		/// Called from handlers on the socket thread. The lambda reads the event field when Update
		/// runs it, so whoever is subscribed at that point is called, and the host data is kept
		/// until then.
		/// </summary>
		public static void HostsFound(List<IpAddres> hostsData)
        {
            if (sm_findingGame)
			    sm_shouldCalled.Enqueue(() => { if (sm_eventHostsFound != null) { sm_eventHostsFound(hostsData); } });
		}

        public static void GameFound(HostInfo hostData)
        {
            if (sm_findingGame)
			    sm_shouldCalled.Enqueue(() => { if (sm_eventGameFound != null) { sm_eventGameFound(hostData); } });
		}

		/// <summary>
		/// Unlike the lambdas above, this takes the delegate value at enqueue time; with no
		/// subscribers a null is queued, and Update skips it.
		/// </summary>
		public static void GameNotFound()
		{
			if (sm_findingGame)
				sm_shouldCalled.Enqueue(sm_eventGameNotFound);
		}

		#region Internal

		/// <summary>
		/// On success the close and read callbacks are wired before receiving starts. The status
		/// stays as it is until the server's greeting reaches OnConnectedToServer.
		/// </summary>
		private static void ConnectToServer()
		{
			if (sm_socket != null)
			{
				LogConnection("Socket already connected.");
				return;
			}

			// A null socket leaves the status as it is, so Update keeps retrying every
			// ReconnectTime while Connecting or Restoring.
			sm_socket = Sockets.CreateTCPSocket(IpAddress, Port);
			if (sm_socket != null)
			{
				LogConnection("Connection with remote node is succesed");

				ClientInfo = new ClientInfo(sm_socket, false);
				ClientInfo.OnClose += OnClientClose;
				ClientInfo.OnReadBytes += OnClientReadData;
				ClientInfo.BeginReceive();
			}
			else
			{
				LogError("Connection with remote node is failed. Check your network.");
				LogConnection("Connection with remote node is failed");
			}
		}

		private static Status GetStatus()
		{
			return ClientStatus;
		}

		/// <summary>
		/// Logs only real changes; an equal value returns at once.
		/// </summary>
		private static void SetStatus(Status status)
		{
			if (GetStatus() == status)
				return;

			LogConnection("Change Status from '" + GetStatus() + "' to '" + status + "'");
			ClientStatus = status;
		}

		/// <summary>
		/// Runs on the socket thread from the greeting handler. A version other than
		/// CmdDesc.Version queues EventOldVersion and returns with the status, socket and stored
		/// requests untouched, so Send keeps rejecting. Otherwise Connected is set before the
		/// stored requests run, which lets their Send through; registration is replayed before the
		/// search.
		/// </summary>
		internal static void OnConnectedToServer(int version)
		{
			if (version != CmdDesc.Version)
			{
				LogConnection("Connection success, but wrong version of client.");
				sm_shouldCalled.Enqueue(sm_eventOldVersion);
				return;
			}

			if (GetStatus() == Status.Restoring)
			{
				LogConnection("Connection restored");
				SetStatus(Status.Connected);
				sm_shouldCalled.Enqueue(sm_eventClientRestored);

			}
			else if (GetStatus() == Status.Connecting)
			{
				LogConnection("Connected to MasterServer");
				SetStatus(Status.Connected);
				sm_shouldCalled.Enqueue(sm_eventClientStarted);
			}
			else LogError("Logic error. Recieved ConnectedToServer but MSClient already connected");

			if (sm_shouldRegisterHost != null)
			{
				sm_shouldRegisterHost();
				sm_shouldRegisterHost = null;
			}

			if (sm_shouldFindHost != null)
			{
				sm_shouldFindHost();
				sm_shouldFindHost = null;
			}
		}

		/// <summary>
		/// Closes from a connection other than the current one are ignored. A lost Connected
		/// session queues EventConnectionLost and reconnects at once, and a failed Connecting or
		/// Restoring attempt just reconnects; if that also fails, Update keeps retrying. Any other
		/// status stops.
		/// </summary>
		private static void OnClientClose(ClientInfo clientInfo)
		{
			if (clientInfo != ClientInfo)
				return;

			lock (sm_hostList)
				sm_hostList.Clear();

			switch (GetStatus())
			{
				case Status.Connected:
					{
						LogConnection("Connection lost. Trying to restore.\nReason: [" + clientInfo.CloseReason + "]");

						// Restoring is set and the loss queued before Restart, so a greeting that
						// arrives at once on the new socket is taken as the restore.
						SetStatus(Status.Restoring);

						sm_shouldCalled.Enqueue(sm_eventConnectionLost);
						Restart();
					}
					break;
				case Status.Connecting:
					{
						LogConnection("Error while connecting. Try connect again.\nReason: [" + clientInfo.CloseReason + "]");
						Restart();
					}
					break;

				case Status.Restoring:
					{
						LogConnection("Restoring failed. Trying to restore again.\nReason: [" + clientInfo.CloseReason + "]");
						Restart();
					}
					break;

				default:
					{
						LogConnection("Connection stoped\nReason: [" + clientInfo.CloseReason + "]");
						Stop();
					}
					break;
			}
		}

		/// <summary>
		/// Releases the dead connection and the stored requests, then makes one immediate connect
		/// attempt.
		/// </summary>
		private static void Restart()
		{
			TryRelease();
			ConnectToServer();
		}

		/// <summary>
		/// The receiving connection is attached to the command so its handler's Validate can
		/// compare it with ClientInfo. Anything that does not unpack as a master-server command is
		/// logged as an error.
		/// </summary>
		private static void OnClientReadData(ClientInfo clientInfo, byte[] bytes, int length)
		{
			var cmd = CmdMasterServerDesc.Unpack(bytes) as CmdMasterServerDesc;
			if (cmd != null)
			{
				LogCommands("Command '" + cmd.Name() + "' received.");
				cmd.ClientInfo = clientInfo;
				cmd.Handle();
			}
			else LogError("Empty command received!");
		}

		/// <summary>
		/// Sends only while Connected; otherwise the command is logged and dropped, not queued.
		/// Pack returns the buffer and sets its length.
		/// </summary>
		public static void Send(CmdDesc desc)
		{
			var status = GetStatus();
			if (status == Status.Connected)
			{
				ClientInfo.Send(CmdDesc.Pack(desc, out int len), len);
				LogCommands("Command " + desc.Name() + " sended");
			}
			else LogCommands("Sending command " + desc.Name() + " rejected. Current status is '" + GetStatus() + "'.");
		}

		/// <summary>
		/// The list is cleared before the count check, so an empty answer leaves it empty; the log
		/// lists each host as [name:type].
		/// </summary>
		internal static void OnHostListReceived(List<HostInfo> hostList)
		{
			lock (sm_hostList)
				sm_hostList.Clear();
			if (hostList.Count > 0)
			{
				LogGeneral("Host list received. Count=" + hostList.Count + ";\n " +
					hostList.Aggregate<HostInfo, String>("", (current, hostData) => current + string.Format("  [{0}:{1}]\n", hostData.HostName, hostData.GameType)));
				
				lock (sm_hostList)
					sm_hostList.AddRange(hostList);

			} else LogGeneral("HostList Received. No host found.");
		}

		/// <summary>
		/// Ok queues the success event with the URL captured. Any other result queues the reject
		/// event's delegate as it is at this moment.
		/// </summary>
		internal static void OnRegisterHostAnswer(CmdRegisterHostAnswerDesc.RegisterHostResult answer, string HTTPServerUrl)
		{
			switch (answer)
			{
				case CmdRegisterHostAnswerDesc.RegisterHostResult.Ok:
					{
						sm_shouldCalled.Enqueue(() => { if (sm_eventRegisterHostSuccess != null) { sm_eventRegisterHostSuccess(HTTPServerUrl); } });
					}
					break;
				default:
					sm_shouldCalled.Enqueue(sm_eventRegisterHostReject);
					break;
			}
		}

		/// <summary>
		/// Handlers are removed before Close, so a close raised by it does not reach OnClientClose
		/// and start a reconnect. The host list and stored requests are cleared in every case.
		/// </summary>
		private static void TryRelease()
		{
			if (ClientInfo != null)
			{
				ClientInfo.OnClose -= OnClientClose;
				ClientInfo.OnReadBytes -= OnClientReadData;
				
				ClientInfo.Close();
				ClientInfo = null;
				sm_socket = null;
			}

			lock (sm_hostList)
				sm_hostList.Clear();
			sm_shouldRegisterHost = null;
			sm_shouldFindHost = null;
		}

		#region Logging

		/// <summary>
		/// These calls compile only because this file defines MP_LOGGER_ENABLE; without it, the
		/// calls and their argument expressions are dropped.
		/// </summary>
		[System.Diagnostics.Conditional("MP_LOGGER_ENABLE")]
		[System.Diagnostics.DebuggerStepThrough]
		static private void LogGeneral(string message)
        {
            Logger.Log("MS.General", message);
        }

		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.Conditional("MP_LOGGER_ENABLE")]
		static private void LogCommands(string message)
		{
			Logger.Log("MS.Commands", message);
		}

		[System.Diagnostics.Conditional("MP_LOGGER_ENABLE")]
		[System.Diagnostics.DebuggerStepThrough]
		static private void LogConnection(string message)
		{
			Logger.Log("MS.Connection", message);
		}

		[System.Diagnostics.Conditional("MP_LOGGER_ENABLE")]
		[System.Diagnostics.DebuggerStepThrough]
		static private void LogError(string message)
		{
			Logger.Log("MS.Error", message, LogType.Error);
		}

		#endregion Logging

		#endregion Internal
	}
}
