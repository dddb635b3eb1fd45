/*
 * Abstract base for a client or server connection. The constructor creates the traffic counter and
 * the DelayController and sets sentinel ids. Init wires the DelayController's kick and ping
 * requests to Kick and OnNeedPlayerPing. Tick advances both helpers, and DeInit unhooks the
 * handlers in reverse order. The expected sequence is construct, Init, repeated Tick, then DeInit.
 * Subclasses supply the transport: hosting, connecting, sending, kicking and the state checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using SM_Core;

namespace SM_NetworkCore
{
	public abstract class NetworkConnection : INetworkChecker
	{
		public Action<CmdDesc, int> EventCmdSended;
		public Action<CmdDesc> EventCmdReceived;
		public Action EventConnectedToServer;
		public Action EventFailedToConnect;
		public Action EventDisconnectedFromServer;
		public Action EventServerInitialized;
		public Action EventServerShutdown;
		public Action<int> EventPlayerDisconnected;
		public Action<ClientInfo> EventPlayerConnected;
		/// <summary>
		/// Set from DateTime.Now, the local clock, each time a ping is sent.
		/// </summary>
		protected DateTime m_pingStarted;

		public int Ping { get; protected set; }
		public int LocalId { get; protected set; }
		public int ServerId { get; protected set; }
		public NetworkState State { get; protected set; }
		public NetworkTraffic NetworkTraffic { get; protected set; }
		public DelayController DelayController { get; protected set; }
		public INetworkAdapter NetworkAdapter { get; protected set; }

		public abstract void StartHost(HostInfo host, bool multithreaded);
		public abstract void Connect(String ip, int port, bool multithreaded);
		public abstract void Disconnect();

		public abstract void Kick(int playerId);
		
		public abstract void Send(CmdDesc cmd);
		public abstract void Send(CmdDesc cmd, int playerId);
		public abstract void Send(CmdDesc cmd, ClientInfo clientInfo);
		public abstract void Send(CmdDesc cmd, List<int> playersId);
		public abstract void SendAllClients(CmdDesc cmd);

		public abstract bool IsClient();
		public abstract bool IsServer();
		public abstract bool IsValid();
		public abstract bool IsAvailable();

		/// <summary>
		/// The adapter passed to the constructor is exposed as NetworkAdapter.
		/// </summary>
		public interface INetworkAdapter
		{
			int GenNewId();
			float GetMaxDelayForPlayer(int playerId);
			float GetTimeToPing();
		}

		protected NetworkConnection(INetworkAdapter networkAdapter)
		{
			this.NetworkAdapter = networkAdapter;
			this.NetworkTraffic = new NetworkTraffic();
			this.DelayController = new DelayController();
			// -1 and -2 differ, so before ids are assigned LocalId never equals ServerId.
			this.LocalId = -1;
			this.ServerId = -2;
			this.State = NetworkState.None;
		}

		public virtual void Init()
		{
			this.DelayController.Init(this);
			// Calling Init twice subscribes the handlers twice, so one kick request would call
			// Kick twice; DeInit must remove the same handlers.
			this.DelayController.EventNeedPlayerKick += this.Kick;
			this.DelayController.EventNeedPlayerPing += this.OnNeedPlayerPing;
		}

		public virtual void Tick(float deltaTime)
		{
			this.DelayController.Tick(deltaTime);
			this.NetworkTraffic.Tick(deltaTime);
		}

		public virtual void DeInit()
		{
			this.DelayController.EventNeedPlayerPing -= this.OnNeedPlayerPing;
			this.DelayController.EventNeedPlayerKick -= this.Kick;
			this.DelayController.DeInit();
		}

		public void GameBegin()
		{
			this.State = NetworkState.Game;
		}

		protected void OnNeedPlayerPing(int playerId)
		{
			// When the connection is not valid, the ping is skipped with a warning and
			// m_pingStarted is left unchanged.
			if(!this.IsValid())
			{
				LogWarning("Connection not valid. Can't ping player " + playerId);
				return;
			}

			m_pingStarted = DateTime.Now;
			var ping = CmdDesc.Get<CmdPingDesc>();

			// A request for this connection's own LocalId uses the Send overload that takes no
			// player id instead of addressing the player.
			if(LocalId == playerId)
			{
				Send(ping);
			}
			else
			{
				Send(ping, playerId);
			}
		}

		/// <summary>
		/// Thin wrappers so subclasses go through CmdDesc.Pack and CmdDesc.Unpack.
		/// </summary>
		protected byte[] PackData(CmdDesc desc, out int len)
		{
			return CmdDesc.Pack(desc, out len);
		}

		protected CmdDesc UnpackData(byte[] data)
		{
			return CmdDesc.Unpack(data);
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")]
		void Log(string message)
		{
			Logger.Log("CI", message);
		}

		[DebuggerStepThrough]
		void LogError(string message)
		{
			Logger.LogError("CI", message);
		}

		[DebuggerStepThrough]
		void LogWarning(string message)
		{
			Logger.LogWarning("CI", message);
		}
	}
}
