// Example: what a game does with the libraries. A host registers with the master server (the
// stand-in from stubs/ must be running), a client finds it through FindGame, connects to it and
// exchanges a command that a handler executes.
//   dotnet run --project example -- [master server port, default 25001]
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SM_MasterServer;
using SM_NetworkCore;

namespace Example
{
	/// <summary>
	/// Like MasterServerCommands, which passes 100, this container passes its own base of 200 to
	/// DescContainer; Main loads it with CmdDesc.LoadDescs before any command is sent.
	/// </summary>
	public class ExampleCommands : DescContainer
	{
		public ExampleCommands()
			: base(200)
		{
		}
	}

	public class CmdChatDesc : CmdDesc
	{
		public string Text { get; set; }

		public override void WriteTo(BinaryWriter writer)
		{
			base.WriteTo(writer);
			// BinaryWriter.Write(string) throws on null, so Text must be set before sending, as
			// Send does.
			writer.Write(Text);
		}

		public override void ReadFrom(BinaryReader reader)
		{
			base.ReadFrom(reader);
			Text = reader.ReadString();
		}

		public override StringBuilder ToString(StringBuilder sb)
		{
			return sb.Append(Text);
		}
	}

	/// <summary>
	/// Main passes this assembly to CmdDesc.LoadHandlers, and Execute reads the received command
	/// through m_desc.
	/// </summary>
	public class CmdChat : CmdHandler<CmdChatDesc>
	{
		/// <summary>
		/// The chat steps in Main poll this static: it is 1 after the host handles the client's
		/// chat and 2 after the client handles the reply. Both connections live in this process, so
		/// they share the one counter.
		/// </summary>
		public static int Executed;

		public override void Execute()
		{
			Console.WriteLine("  handler executed chat from player " + m_desc.From + ": '" + m_desc.Text + "'");
			Executed++;
		}
	}

	/// <summary>
	/// One instance serves the host, the client and the master server client. Its fixed answers
	/// agree with the registered HostInfo, a limit of 4 and game type 1, and Players rises as the
	/// host sees players connect.
	/// </summary>
	public class Adapter : NetworkConnection.INetworkAdapter, MasterServerClient.IAdapter
	{
		public int Players;
		private int m_lastId;

		public int GenNewId()
		{
			// Pre-increment, so the first id is 1 and every caller of this shared adapter draws
			// from one sequence.
			return ++m_lastId;
		}

		public float GetMaxDelayForPlayer(int playerId)
		{
			return 10;
		}

		public float GetTimeToPing()
		{
			return 1;
		}

		public int GetPlayersCount()
		{
			return Players;
		}

		public int GetPlayersLimit()
		{
			return 4;
		}

		public int GetCurrentGameType()
		{
			return 1;
		}
	}

	public static class Program
	{
		private static SocketNetworkConnection sm_host;
		private static SocketNetworkConnection sm_client;

		/// <summary>
		/// Runs the game loop until done holds; gives up after ten seconds.
		/// </summary>
		private static void Run(string step, Func<bool> done)
		{
			Console.WriteLine(step + "...");
			var watch = Stopwatch.StartNew();
			while(!done())
			{
				// After ten seconds the process exits with code 1 instead of returning, so no
				// later step runs without its result.
				if(watch.ElapsedMilliseconds > 10000)
				{
					Console.WriteLine("Timed out: " + step + ". Is the stand-in master server running?");
					Environment.Exit(1);
				}
				// Each pass advances the master server client, the host and the client by 0.02
				// seconds and then sleeps 20 ms.
				MasterServerClient.Update(0.02f);
				sm_host.Tick(0.02f);
				sm_client.Tick(0.02f);
				Thread.Sleep(20);
			}
		}

		private static void Send(SocketNetworkConnection from, string text, int to)
		{
			var chat = CmdDesc.Get<CmdChatDesc>();
			chat.Text = text;
			// A target of 0 picks the overload without a player id; any other value is passed as
			// the target.
			if(to == 0)
			{
				from.Send(chat);
			}
			else
			{
				from.Send(chat, to);
			}
		}

		public static int Main(string[] args)
		{
			CmdDesc.LoadDescs(new ExampleCommands());
			CmdDesc.LoadHandlers(typeof(Program).Assembly);
			var adapter = new Adapter();
			MasterServerClient.Port = args.Length > 0 ? int.Parse(args[0]) : 25001;
			MasterServerClient.HostListUpdateTime = 0.2f;

			sm_host = new SocketNetworkConnection(adapter);
			sm_client = new SocketNetworkConnection(adapter);
			sm_host.Init();
			sm_client.Init();
			// Both connections hand each received command to its Handle, and the chat steps below
			// wait on CmdChat.Executed, which only that handler raises.
			sm_host.EventCmdReceived += desc => desc.Handle();
			sm_client.EventCmdReceived += desc => desc.Handle();
			int playerId = 0;
			// playerId becomes the target of the host's reply later on, and the connect step waits
			// until it is no longer 0.
			sm_host.EventPlayerConnected += client => { playerId = client.ID; adapter.Players++; Console.WriteLine("  host: player " + client.ID + " connected"); };

			// PlayersLimit 4 and GameType 1 match what the Adapter reports and the game type
			// passed to FindGame below.
			var hostInfo = new HostInfo { HostName = "Example arena", Guid = Guid.NewGuid().ToString(), Port = NetUtils.GetFreePort(), PlayersLimit = 4, GameType = 1 };
			sm_host.StartHost(hostInfo, false);
			Console.WriteLine("Game host started on port " + hostInfo.Port);

			bool started = false;
			string url = null;
			HostInfo found = null;
			MasterServerClient.EventClientStarted += () => started = true;
			MasterServerClient.EventOldVersion += () => Console.WriteLine("  master server has another version");
			MasterServerClient.EventRegisterHostSuccess += u => url = u;
			MasterServerClient.EventRegisterHostReject += () => Console.WriteLine("  host rejected");
			MasterServerClient.EventGameFound += h => found = h;
			MasterServerClient.EventGameNotFound += () => Console.WriteLine("  no game found");

			MasterServerClient.Start(adapter);
			Run("Connecting to the master server on port " + MasterServerClient.Port, () => started);

			MasterServerClient.RegisterHost(hostInfo);
			Run("Registering the host", () => url != null);
			Console.WriteLine("  registered, url " + url);

			MasterServerClient.StartRequiringHostList();
			Run("Waiting for the host list", () => MasterServerClient.PollHostList().Length > 0);
			foreach(HostInfo listed in MasterServerClient.PollHostList())
			{
				Console.WriteLine("  listed: " + listed.HostName + " at " + listed.IpAddres + ":" + listed.Port + ", " + listed.PlayersCount + "/" + listed.PlayersLimit);
			}
			MasterServerClient.StopRequiringHostList();

			// Asks for game type 1, the type the host registered with.
			MasterServerClient.FindGame(1, "token");
			Run("Finding a game", () => found != null);
			Console.WriteLine("  found " + found.HostName + " at " + found.IpAddres + ":" + found.Port);

			bool connected = false;
			sm_client.EventConnectedToServer += () => connected = true;
			// Connects to the address and port that came back in the found HostInfo rather than to
			// a locally known address.
			sm_client.Connect(found.IpAddres.ToString(), found.Port, false);
			Run("Client connecting to the host it found", () => connected && playerId != 0);

			Send(sm_client, "hello host", 0);
			Run("Client sends a chat command", () => CmdChat.Executed == 1);
			Send(sm_host, "hello player", playerId);
			Run("Host answers", () => CmdChat.Executed == 2);
			Console.WriteLine("  host traffic: " + sm_host.NetworkTraffic.GetRecievedInfo() + ", " + sm_host.NetworkTraffic.GetSendedInfo());

			bool disconnected = false;
			sm_client.EventDisconnectedFromServer += () => disconnected = true;
			// The client leaves first, and only after its disconnect event are the host shut down,
			// the host unregistered and the master server client stopped.
			sm_client.Disconnect();
			Run("Client disconnects", () => disconnected);
			sm_host.Disconnect();
			MasterServerClient.UnregisterHost();
			MasterServerClient.Stop();
			Console.WriteLine("Done.");
			return 0;
		}
	}
}
