/*
 * Exercises the socket transport end to end over loopback: each test starts a host on a free port,
 * connects clients, sends test commands and checks which peers ran them. Helpers register every
 * connection and raw socket so Dispose can tear them down. Host events feed shared queues of
 * connected and disconnected player ids, and tests read Last() as the id of the peer that just
 * joined. Waits go through Wait.Until, which is handed the connections involved in the exchange.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SM_NetworkCore;
using Xunit;

namespace SM.Tests
{
	public class TransportTests : IDisposable
	{
		/// <summary>
		/// Every connection made by Create; Dispose disconnects and deinitializes each one.
		/// </summary>
		private readonly List<SocketNetworkConnection> m_connections = new List<SocketNetworkConnection>();
		/// <summary>
		/// Raw sockets opened outside the transport; Dispose closes them after the connections.
		/// </summary>
		private readonly List<Socket> m_sockets = new List<Socket>();
		/// <summary>
		/// Ids from the host's EventPlayerConnected in arrival order. Reading Last() as the new
		/// player's id holds only while connects happen one at a time.
		/// </summary>
		private readonly ConcurrentQueue<int> m_connected = new ConcurrentQueue<int>();
		private readonly ConcurrentQueue<int> m_disconnected = new ConcurrentQueue<int>();
		/// <summary>
		/// Random prefix added to every command text. Executed looks entries up with the same
		/// prefix, so records from other test instances in the static CmdTestHandler.Executed never
		/// match.
		/// </summary>
		private readonly string m_key = Guid.NewGuid().ToString("N");

		public TransportTests()
		{
			// xUnit builds a new instance for each test, so this runs before every test.
			TestCommands.Load();
		}

		public void Dispose()
		{
			foreach(SocketNetworkConnection connection in m_connections)
			{
				connection.Disconnect();
				connection.DeInit();
			}
			foreach(Socket socket in m_sockets)
			{
				socket.Close();
			}
		}

		private SocketNetworkConnection Create(TestAdapter adapter)
		{
			var connection = new SocketNetworkConnection(adapter);
			connection.Init();
			// Handle is called on every received command, which is how CmdTestHandler gets its
			// records.
			connection.EventCmdReceived += desc => desc.Handle();
			m_connections.Add(connection);
			return connection;
		}

		private SocketNetworkConnection StartHost(int port, bool multithreaded, TestAdapter adapter = null)
		{
			var host = Create(adapter ?? new TestAdapter());
			// Handlers are attached before StartHost so the first connection is not missed.
			host.EventPlayerConnected += client => m_connected.Enqueue(client.ID);
			host.EventPlayerDisconnected += id => m_disconnected.Enqueue(id);
			host.StartHost(new HostInfo { Port = port }, multithreaded);
			return host;
		}

		private SocketNetworkConnection Connect(int port, bool multithreaded, TestAdapter adapter = null)
		{
			var client = Create(adapter ?? new TestAdapter());
			bool connected = false;
			client.EventConnectedToServer += () => connected = true;
			// The count is taken before connecting; the wait needs both the client's event and a
			// new id on the host, so Last() afterwards is this client.
			int players = m_connected.Count;
			client.Connect("127.0.0.1", port, multithreaded);
			Assert.True(Wait.Until(() => connected && m_connected.Count > players, m_connections.ToArray()));
			return client;
		}

		private CmdTestDesc Cmd(string text, int value)
		{
			var cmd = CmdDesc.Get<CmdTestDesc>();
			cmd.Text = m_key + text;
			cmd.Value = value;
			return cmd;
		}

		private bool Executed(string text, int value, int from)
		{
			// Key format is prefix + text:value:sender. For example, "up", 7 from player 3 gives
			// prefix + "up:7:3".
			return CmdTestHandler.Executed.Contains(m_key + text + ":" + value + ":" + from);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ClientAndHostExchangeCommands(bool multithreaded)
		{
			int port = NetUtils.GetFreePort();
			var host = StartHost(port, multithreaded);
			var client = Connect(port, multithreaded);
			int playerId = m_connected.Last();
			var sent = new ConcurrentQueue<int>();
			client.EventCmdSended += (desc, to) => { if(desc is CmdTestDesc) { sent.Enqueue(((CmdTestDesc)desc).Value); } };

			// Two commands sent back to back arrive as two. The descs that the game takes between
			// them are never the one just sent, whose sent event may still wait for Tick.
			client.Send(Cmd("up", 7));
			// Takes descs until it reaches one with null Text, setting each Value to -1. If one of
			// them were the desc just sent, a -1 would show up in the sent or executed checks
			// below.
			for(CmdTestDesc taken = CmdDesc.Get<CmdTestDesc>(); taken.Text != null; taken = CmdDesc.Get<CmdTestDesc>())
			{
				taken.Value = -1;
			}
			client.Send(Cmd("up", 9));
			Assert.True(Wait.Until(() => Executed("up", 7, playerId) && Executed("up", 9, playerId), host, client));
			// Exact order 7 then 9, with no -1 left over from the loop above.
			Assert.Equal(new[] { 7, 9 }, sent.ToArray());

			host.Send(Cmd("down", 8), playerId);
			Assert.True(Wait.Until(() => Executed("down", 8, client.LocalId), host, client));
			// The host's traffic counters must count at least the two "up" commands it received.
			Assert.True(host.NetworkTraffic.GetTraffic(typeof(CmdTestDesc)).m_receivedCount >= 2);
		}

		[Fact]
		public void HostSendsToAClientInfoAListAndAll()
		{
			int port = NetUtils.GetFreePort();
			var host = StartHost(port, false);
			ClientInfo firstInfo = null;
			// ?? keeps only the first ClientInfo, the one for the first client.
			host.EventPlayerConnected += client => firstInfo = firstInfo ?? client;
			var first = Connect(port, false);
			var second = Connect(port, false);

			host.Send(Cmd("info", 1), firstInfo);
			// The list holds the second client's id and the host's own id, so the first client
			// must not run it.
			host.Send(Cmd("list", 2), new List<int> { m_connected.Last(), host.LocalId });
			host.SendAllClients(Cmd("all", 3));

			// Only "all", sent last, is waited on; the checks after it expect the earlier sends to
			// have run by then.
			Assert.True(Wait.Until(() => Executed("all", 3, first.LocalId) && Executed("all", 3, second.LocalId), host, first, second));
			Assert.True(Executed("info", 1, first.LocalId));
			Assert.True(Executed("list", 2, second.LocalId));
			Assert.True(Executed("list", 2, host.LocalId));
			Assert.False(Executed("list", 2, first.LocalId));
		}

		[Fact]
		public void KickDisconnectsTheClient()
		{
			int port = NetUtils.GetFreePort();
			var host = StartHost(port, false);
			var client = Connect(port, false);
			bool disconnected = false;
			client.EventDisconnectedFromServer += () => disconnected = true;
			int playerId = m_connected.Last();

			host.Kick(playerId);

			Assert.True(Wait.Until(() => disconnected && m_disconnected.Contains(playerId), host, client));
			Assert.False(client.IsClient());
		}

		[Fact]
		public void DelayControllerKicksASilentClientAndKeepsAPingedOne()
		{
			int port = NetUtils.GetFreePort();
			var adapter = new TestAdapter { MaxDelay = 1, TimeToPing = 0.2f };
			var host = StartHost(port, false, adapter);
			// A bare TCP socket joins as a player but never speaks the protocol, so it never
			// answers pings.
			Socket silent = Sockets.CreateTCPSocket("127.0.0.1", port);
			m_sockets.Add(silent);
			Assert.True(Wait.Until(() => m_connected.Count == 1, host));
			int silentId = m_connected.Last();
			Connect(port, false, new TestAdapter { MaxDelay = 1, TimeToPing = 0.2f });
			int pingedId = m_connected.Last();

			Assert.True(Wait.Until(() => m_disconnected.Contains(silentId), m_connections.ToArray()));
			// 100 ticks of 0.02 add up to 2, twice MaxDelay, while the real client keeps answering
			// pings; it must survive.
			for(int i = 0; i < 100; i++)
			{
				host.Tick(0.02f);
				m_connections[1].Tick(0.02f);
				Thread.Sleep(2);
			}

			Assert.DoesNotContain(pingedId, m_disconnected);
			Assert.True(host.Ping > 0);
		}

		[Fact]
		public void NeedPlayerWaitLongHoldsTheKickUntilReset()
		{
			int port = NetUtils.GetFreePort();
			var host = StartHost(port, false, new TestAdapter { MaxDelay = 1 });
			m_sockets.Add(Sockets.CreateTCPSocket("127.0.0.1", port));
			Assert.True(Wait.Until(() => m_connected.Count == 1, host));
			int silentId = m_connected.Last();

			// Lets silentId wait 5. Five Tick(1) calls reach that allowance but, unlike MaxDelay
			// 1, cause no kick.
			host.DelayController.NeedPlayerWaitLong(silentId, 5);
			for(int i = 0; i < 5; i++)
			{
				host.Tick(1);
			}
			Assert.Empty(m_disconnected);

			host.DelayController.ResetPlayerWaitLong(silentId);
			Assert.Equal(0, host.DelayController.GetPlayerDelayIn(host.ServerId));
			Assert.Equal(0, host.DelayController.GetPlayerDelayOut(host.ServerId));
			// 1.5 is past MaxDelay 1. Tick(0) is then repeated until the disconnect is reported.
			host.Tick(1.5f);
			Assert.True(Wait.Until(() => m_disconnected.Contains(silentId), () => host.Tick(0)));
		}

		[Fact]
		public void ConnectionErrors()
		{
			int port = NetUtils.GetFreePort();
			var client = Create(new TestAdapter());
			bool failed = false;
			client.EventFailedToConnect += () => failed = true;
			// Nothing listens on this port, so the connect fails and the state returns to None.
			client.Connect("127.0.0.1", port, false);
			Assert.True(Wait.Until(() => failed, client));
			Assert.Equal(NetworkState.None, client.State);

			StartHost(port, false);
			var second = Create(new TestAdapter());
			bool initialized = false;
			second.EventServerInitialized += () => initialized = true;
			// A second host on a taken port throws and raises no initialized event.
			Assert.Throws<HostErrorExeption>(() => second.StartHost(new HostInfo { Port = port }, false));
			Assert.False(initialized || second.IsServer());

			var joined = Connect(port, false);
			// A peer already connected as a client cannot start a host.
			Assert.Throws<HostErrorExeption>(() => joined.StartHost(new HostInfo { Port = NetUtils.GetFreePort() }, false));

			// A host whose backlog is full never answers, so the connect is given up after its
			// timeout, and failure is reported once.
			var full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_sockets.Add(full);
			full.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			// Backlog 0, then filled by the raw socket below, so the late connect is left hanging.
			full.Listen(0);
			m_sockets.Add(Sockets.CreateTCPSocket("127.0.0.1", full.LocalEndPoint.Port()));
			var late = Create(new TestAdapter());
			int failures = 0;
			late.EventFailedToConnect += () => failures++;
			var watch = Stopwatch.StartNew();
			late.Connect("127.0.0.1", full.LocalEndPoint.Port(), false);
			// Connect must return within 10000 ms.
			Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
			Assert.True(Wait.Until(() => failures > 0 && late.State == NetworkState.None, late));
			// Extra ticks after the failure check that the failure event is not raised again.
			for(int i = 0; i < 10; i++)
			{
				late.Tick(0.02f);
				Thread.Sleep(5);
			}
			Assert.Equal(1, failures);
		}

		[Fact]
		public void NetUtilsAndNetworkExt()
		{
			var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_sockets.Add(listener);
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listener.Listen(1);
			int port = listener.LocalEndPoint.Port();
			// A range holding only the bound port yields -1; a wider range gives a later port.
			Assert.Equal(-1, NetUtils.GetFreePort(port, port));
			Assert.InRange(NetUtils.GetFreePort(port, port + 20), port + 1, port + 20);

			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_sockets.Add(socket);
			var done = new ManualResetEventSlim();
			SocketError result = SocketError.SocketError;
			socket.ConnectAsync("127.0.0.1", port, (sender, e) => { result = e.SocketError; done.Set(); });
			Assert.True(done.Wait(5000));
			Assert.Equal(SocketError.Success, result);

			Socket accepted = listener.Accept();
			m_sockets.Add(accepted);
			socket.SendExt(new byte[] { 1, 2, 3 });
			var buffer = new byte[16];
			// ReceiveSync returns the byte count, 3 here.
			Assert.Equal(3, accepted.ReceiveSync(buffer));
			Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3).ToArray());

			// RemoteInfo of the accepted socket shows its remote end, the connecting socket's
			// local port, as "[ip:port]".
			Assert.Equal("[127.0.0.1:" + socket.LocalEndPoint.Port() + "]", new ClientInfo(accepted, false).RemoteInfo());
		}
	}
}
