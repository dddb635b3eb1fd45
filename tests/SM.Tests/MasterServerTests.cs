/*
 * Drives the static MasterServerClient against StubMasterServer on a free local port. It covers
 * connecting and reconnecting, a version mismatch, stopping, host registration, host list polling,
 * and finding games by free slots or by ping. The constructor points the client at the port,
 * shortens its timers to 0.1 seconds and subscribes to every client event, and each event appends
 * a name to m_events. Dispose cancels any search, stops the client and unsubscribes. Until ticks
 * MasterServerClient.Update on every pass while it polls a condition, for up to five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MasterServerStub;
using SM_MasterServer;
using SM_MasterServerCommands;
using SM_NetworkCore;
using Xunit;

namespace SM.Tests
{
	/// <summary>
	/// MasterServerClient is static, so these tests run one at a time against a stand-in master
	/// server on a free port.
	/// </summary>
	[Collection("MasterServerClient")]
	public class MasterServerTests : IDisposable
	{
		/// <summary>
		/// The client queries this for player counts and game type. Tests change PlayersCount to
		/// see host updates reach the server.
		/// </summary>
		private class Adapter : MasterServerClient.IAdapter
		{
			public int PlayersCount = 1;
			public int PlayersLimit = 4;
			public int GameType = 7;

			public int GetPlayersCount()
			{
				return PlayersCount;
			}

			public int GetPlayersLimit()
			{
				return PlayersLimit;
			}

			public int GetCurrentGameType()
			{
				return GameType;
			}
		}

		private readonly int m_port = NetUtils.GetFreePort();
		private readonly Adapter m_adapter = new Adapter();
		/// <summary>
		/// Events in arrival order; some tests compare the whole sequence.
		/// </summary>
		private readonly ConcurrentQueue<string> m_events = new ConcurrentQueue<string>();
		/// <summary>
		/// Connections opened by RegisterOtherHost. Dispose closes them, and the server drops a
		/// host when its connection closes.
		/// </summary>
		private readonly List<ClientInfo> m_otherHosts = new List<ClientInfo>();
		private StubMasterServer m_server;
		private HostInfo m_found;
		private List<IpAddres> m_hostsFound;

		public MasterServerTests()
		{
			TestCommands.Load();
			MasterServerClient.IpAddress = "127.0.0.1";
			MasterServerClient.Port = m_port;
			// Short timers let reconnects, list refreshes and host updates happen well inside the
			// five-second waits.
			MasterServerClient.ReconnectTime = 0.1f;
			MasterServerClient.HostListUpdateTime = 0.1f;
			MasterServerClient.HostDataUpdateTime = 0.1f;
			MasterServerClient.EventClientStarted += OnStarted;
			MasterServerClient.EventClientRestored += OnRestored;
			MasterServerClient.EventClientStopped += OnStopped;
			MasterServerClient.EventConnectionLost += OnLost;
			MasterServerClient.EventOldVersion += OnOldVersion;
			MasterServerClient.EventRegisterHostSuccess += OnRegistered;
			MasterServerClient.EventRegisterHostReject += OnRejected;
			MasterServerClient.EventGameFound += OnGameFound;
			MasterServerClient.EventGameNotFound += OnGameNotFound;
			MasterServerClient.EventHostsFound += OnHostsFound;
		}

		public void Dispose()
		{
			MasterServerClient.CanselFindGame();
			MasterServerClient.Stop();
			MasterServerClient.EventClientStarted -= OnStarted;
			MasterServerClient.EventClientRestored -= OnRestored;
			MasterServerClient.EventClientStopped -= OnStopped;
			MasterServerClient.EventConnectionLost -= OnLost;
			MasterServerClient.EventOldVersion -= OnOldVersion;
			MasterServerClient.EventRegisterHostSuccess -= OnRegistered;
			MasterServerClient.EventRegisterHostReject -= OnRejected;
			MasterServerClient.EventGameFound -= OnGameFound;
			MasterServerClient.EventGameNotFound -= OnGameNotFound;
			MasterServerClient.EventHostsFound -= OnHostsFound;
			foreach(ClientInfo host in m_otherHosts)
			{
				host.Close();
			}
			if(m_server != null)
			{
				m_server.Close();
			}
		}

		private void OnStarted()
		{
			m_events.Enqueue("started");
		}

		private void OnRestored()
		{
			m_events.Enqueue("restored");
		}

		private void OnStopped()
		{
			m_events.Enqueue("stopped");
		}

		private void OnLost()
		{
			m_events.Enqueue("lost");
		}

		private void OnOldVersion()
		{
			m_events.Enqueue("old version");
		}

		private void OnRegistered(string url)
		{
			m_events.Enqueue("registered " + url);
		}

		private void OnRejected()
		{
			m_events.Enqueue("rejected");
		}

		private void OnGameFound(HostInfo host)
		{
			m_found = host;
			m_events.Enqueue("found");
		}

		private void OnGameNotFound()
		{
			m_events.Enqueue("not found");
		}

		private void OnHostsFound(List<IpAddres> hosts)
		{
			m_hostsFound = hosts;
			m_events.Enqueue("hosts found");
		}

		/// <summary>
		/// Ticks the client by 0.05 seconds on each pass between checks.
		/// </summary>
		private bool Until(Func<bool> done)
		{
			return Wait.Until(done, () => MasterServerClient.Update(0.05f));
		}

		private bool UntilEvent(string name)
		{
			return Until(() => m_events.Contains(name));
		}

		private void StartConnected()
		{
			// The server greets with CmdDesc.Version, which the client accepts.
			// WrongVersionGivesOldVersion uses Version + 1 instead.
			m_server = new StubMasterServer(m_port, CmdDesc.Version);
			MasterServerClient.Start(m_adapter);
			Assert.True(UntilEvent("started"));
			Assert.Equal(MasterServerClient.Status.Connected, MasterServerClient.ClientStatus);
		}

		private static HostInfo Host(string name, int gameType, int count = 1, int limit = 4, string ip = "0.0.0.0")
		{
			return new HostInfo { HostName = name, Guid = name + "-guid", GameType = gameType, PlayersCount = count, PlayersLimit = limit, IpAddres = IpAddres.Parse(ip), Port = 7000 };
		}

		/// <summary>
		/// Registers a host of another game from a connection of its own.
		/// </summary>
		private void RegisterOtherHost(HostInfo host)
		{
			// A raw socket of its own, apart from MasterServerClient, so the server sees a second
			// client with its own host entry.
			var client = new ClientInfo(Sockets.CreateTCPSocket("127.0.0.1", m_port), false);
			m_otherHosts.Add(client);
			var answered = new System.Threading.ManualResetEventSlim();
			// The answer arrives on the socket's receive callback. Wait(5000) fails the test if no
			// register answer comes.
			client.OnReadBytes += (ci, bytes, len) => { if(CmdDesc.Unpack(bytes) is CmdRegisterHostAnswerDesc) { answered.Set(); } };
			client.BeginReceive();
			var cmd = CmdDesc.Get<CmdRegisterHostDesc>();
			cmd.HostInfo = host;
			int packed;
			client.Send(CmdDesc.Pack(cmd, out packed), packed);
			Assert.True(answered.Wait(5000));
		}

		[Fact]
		public void StartedBeforeTheServerConnectsOnARetry()
		{
			MasterServerClient.Start(m_adapter);
			// With no server listening yet, several updates leave the client in Connecting.
			for(int i = 0; i < 5; i++)
			{
				MasterServerClient.Update(0.05f);
			}
			Assert.Equal(MasterServerClient.Status.Connecting, MasterServerClient.ClientStatus);

			// The server starts only now, so the client has to connect on a retry, with
			// ReconnectTime at 0.1 seconds.
			m_server = new StubMasterServer(m_port, CmdDesc.Version);
			Assert.True(UntilEvent("started"));
			Assert.Equal(MasterServerClient.Status.Connected, MasterServerClient.ClientStatus);
		}

		[Fact]
		public void WrongVersionGivesOldVersion()
		{
			m_server = new StubMasterServer(m_port, CmdDesc.Version + 1);
			MasterServerClient.Start(m_adapter);

			Assert.True(UntilEvent("old version"));
			Assert.DoesNotContain("started", m_events);
			// With a mismatched version, the client never raises started and stays in Connecting.
			Assert.Equal(MasterServerClient.Status.Connecting, MasterServerClient.ClientStatus);
		}

		[Fact]
		public void ServerRestartIsRestored()
		{
			StartConnected();

			m_server.Close();
			// Closing the server moves the client to Restoring. A few updates pass before the
			// server comes back on the same port.
			Assert.True(Until(() => MasterServerClient.ClientStatus == MasterServerClient.Status.Restoring));
			for(int i = 0; i < 5; i++)
			{
				MasterServerClient.Update(0.05f);
			}
			m_server = new StubMasterServer(m_port, CmdDesc.Version);

			Assert.True(UntilEvent("restored"));
			// The exact sequence has no second started: a reconnect after a loss is reported as
			// restored.
			Assert.Equal(new[] { "started", "lost", "restored" }, m_events.ToArray());
		}

		[Fact]
		public void StopGivesClientStopped()
		{
			StartConnected();

			MasterServerClient.Stop();
			// Stop sets None at once, but the stopped event is only seen after the next Update.
			Assert.Equal(MasterServerClient.Status.None, MasterServerClient.ClientStatus);

			MasterServerClient.Update(0.05f);
			Assert.Contains("stopped", m_events);
		}

		[Fact]
		public void RegisterHostIsAnsweredAndReplayedAfterConnecting()
		{
			MasterServerClient.Start(m_adapter);
			MasterServerClient.Update(0.05f);
			MasterServerClient.RegisterHost(Host("replayed", 7));
			m_server = new StubMasterServer(m_port, CmdDesc.Version);

			Assert.True(Until(() => m_events.Any(c => c.StartsWith("registered http://127.0.0.1:7000/"))));

			// The server rejects an empty HostName.
			MasterServerClient.RegisterHost(Host("", 7));
			Assert.True(UntilEvent("rejected"));
		}

		[Fact]
		public void HostListHoldsTheGameTypeAndFollowsUpdates()
		{
			StartConnected();
			// A game type 8 host on another connection, which must not appear in the list for game
			// type 7.
			RegisterOtherHost(Host("other", 8));
			MasterServerClient.RegisterHost(Host("mine", 7));
			Assert.True(Until(() => m_events.Any(c => c.StartsWith("registered"))));

			MasterServerClient.StartRequiringHostList();
			Assert.True(Until(() => MasterServerClient.PollHostList().Length == 1));
			HostInfo[] list = MasterServerClient.PollHostList();
			Assert.Equal("mine", list[0].HostName);
			Assert.Equal(7, list[0].GameType);

			m_adapter.PlayersCount = 3;
			// Once the client's periodic host update reaches the server, a later list shows 3
			// players.
			Assert.True(Until(() => MasterServerClient.PollHostList().Any(c => c.PlayersCount == 3)));
			Assert.Equal("mine", list[0].HostName);

			MasterServerClient.UnregisterHost();
			Assert.True(Until(() => MasterServerClient.PollHostList().Length == 0));

			// After the client stops requesting, a host registered later must not appear. The ten
			// ticks with sleeps give a refresh time to happen if requests still went out.
			MasterServerClient.StopRequiringHostList();
			RegisterOtherHost(Host("late", 7));
			for(int i = 0; i < 10; i++)
			{
				MasterServerClient.Update(0.05f);
				System.Threading.Thread.Sleep(5);
			}
			Assert.Empty(MasterServerClient.PollHostList());
		}

		[Fact]
		public void FindGameFoundNotFoundAndCanceled()
		{
			StartConnected();
			// A host with 4 of 4 players gives not found, because the server picks the first host
			// of the game type whose PlayersCount is below PlayersLimit.
			RegisterOtherHost(Host("full", 7, 4, 4));
			MasterServerClient.FindGame(1, "token");
			Assert.True(UntilEvent("not found"));

			// A host with 1 of 4 players has room, so this search finds it.
			RegisterOtherHost(Host("free", 7, 1, 4));
			MasterServerClient.FindGame(1, "token");
			Assert.True(UntilEvent("found"));
			Assert.Equal("free", m_found.HostName);

			// Answers that come in after CanselFindGame are dropped.
			MasterServerClient.CanselFindGame();
			// Calls the client's answer methods directly, as if late answers had arrived. After
			// CanselFindGame none of them may add an event.
			MasterServerClient.GameFound(m_found);
			MasterServerClient.GameNotFound();
			MasterServerClient.HostsFound(new List<IpAddres> { IpAddres.Localhost });
			MasterServerClient.Update(0.05f);
			Assert.Equal(new[] { "started", "not found", "found" }, m_events.ToArray());
		}

		[Fact]
		public void FindGameByPingAnswersKnownHostsByPing()
		{
			StartConnected();
			MasterServerClient.FindGame(1, "token");
			Assert.True(UntilEvent("not found"));
			var pings = new Dictionary<IpAddres, int> { { IpAddres.Parse("127.0.0.2"), 50 }, { IpAddres.Parse("127.0.0.3"), 20 }, { IpAddres.Parse("127.0.0.9"), 5 } };

			MasterServerClient.FindGameByPing(1, "token", pings);
			// No host is registered yet, so the search by ping also ends in not found.
			Assert.True(Until(() => m_events.Count(c => c == "not found") == 2));

			RegisterOtherHost(Host("slow", 7, ip: "127.0.0.2"));
			RegisterOtherHost(Host("fast", 7, ip: "127.0.0.3"));
			RegisterOtherHost(Host("other game", 8, ip: "127.0.0.9"));
			MasterServerClient.FindGameByPing(1, "token", pings);
			Assert.True(UntilEvent("hosts found"));
			Assert.Equal(new[] { "127.0.0.3", "127.0.0.2" }, m_hostsFound.Select(c => c.ToString()).ToArray());
		}
	}
}
