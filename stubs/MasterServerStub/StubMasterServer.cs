// Stand-in for the lobby master server, which is a game's server and not part of this project.
// It is a plain stand-in that lets MasterServerClient run: it keeps the hosts registered on its
// connections in memory and computes every answer from what the clients sent.
using System;
using System.Collections.Generic;
using System.Linq;
using SM_Core;
using SM_MasterServerCommands;
using SM_NetworkCore;

namespace MasterServerStub
{
	public class StubMasterServer
	{
		public const string LogLayer = "MS.Stub";

		private readonly Server m_server;
		private readonly int m_version;
		private readonly Dictionary<ClientInfo, HostInfo> m_hosts = new Dictionary<ClientInfo, HostInfo>();

		static StubMasterServer()
		{
			CmdDesc.LoadDescs(new MasterServerCommands());
		}

		/// <summary>
		/// Listens on port at once and greets each client with version.
		/// </summary>
		public StubMasterServer(int port, int version)
		{
			m_version = version;
			m_server = new Server(port, null);
			m_server.OnClientConnect += OnClientConnect;
			m_server.OnClientReady += OnClientReady;
		}

		public void Close()
		{
			m_server.Close();
		}

		private bool OnClientConnect(Server server, ClientInfo client)
		{
			client.OnReadBytes += OnReadBytes;
			client.OnClose += OnClose;
			return true;
		}

		private bool OnClientReady(Server server, ClientInfo client)
		{
			Logger.Log(LogLayer, "Client " + client.ID + " connected");
			var cmd = CmdDesc.Get<CmdConnectedToMasterServerDesc>();
			cmd.Version = m_version;
			Send(client, cmd);
			return true;
		}

		private void OnClose(ClientInfo client)
		{
			lock(m_hosts)
			{
				m_hosts.Remove(client);
			}
		}

		/// <summary>
		/// A received command is not returned to its pool: in a process shared with the client,
		/// the client would get it back with the lists that were read into it.
		/// </summary>
		private void OnReadBytes(ClientInfo client, byte[] bytes, int len)
		{
			CmdDesc desc = CmdDesc.Unpack(bytes);
			Logger.Log(LogLayer, "Received " + (desc == null ? "unknown data" : desc.Name()) + " from " + client.ID);

			lock(m_hosts)
			{
				if(desc is CmdRegisterHostDesc)
				{
					RegisterHost(client, ((CmdRegisterHostDesc)desc).HostInfo);
				}
				else if(desc is CmdUpdateHostDesc)
				{
					var update = (CmdUpdateHostDesc)desc;
					HostInfo host;
					if(m_hosts.TryGetValue(client, out host))
					{
						host.PlayersCount = update.PlayersCount;
						host.PlayersLimit = update.PlayersLimit;
					}
				}
				else if(desc is CmdUnregisterHostDesc)
				{
					m_hosts.Remove(client);
				}
				else if(desc is CmdRequestHostListDesc)
				{
					var answer = CmdDesc.Get<CmdHostListDesc>();
					answer.HostList = HostsOf(((CmdRequestHostListDesc)desc).GameType).ToList();
					Send(client, answer);
				}
				else if(desc is CmdFindGameDesc)
				{
					HostInfo found = HostsOf(((CmdFindGameDesc)desc).GameType).FirstOrDefault(c => c.PlayersCount < c.PlayersLimit);
					var answer = CmdDesc.Get<CmdGameFoundDesc>();
					answer.GameFound = found != null;
					answer.HostInfo = found ?? new HostInfo();
					Send(client, answer);
				}
				else if(desc is CmdFindGameByPingDesc)
				{
					FindGameByPing(client, (CmdFindGameByPingDesc)desc);
				}
			}
		}

		private void RegisterHost(ClientInfo client, HostInfo host)
		{
			var answer = CmdDesc.Get<CmdRegisterHostAnswerDesc>();
			bool guidTaken = m_hosts.Any(c => c.Key != client && c.Value.Guid == host.Guid);
			if(string.IsNullOrEmpty(host.HostName) || guidTaken)
			{
				answer.RegisterHostAnswer = CmdRegisterHostAnswerDesc.RegisterHostResult.Rejected;
				answer.HTTPServerUrl = string.Empty;
			}
			else
			{
				// A host that does not name its address is reachable where its connection came from.
				if(host.IpAddres.Equals(IpAddres.Zero))
				{
					host.IpAddres = IpAddres.Parse(client.RemoteIpAddres());
				}
				m_hosts[client] = host;
				answer.RegisterHostAnswer = CmdRegisterHostAnswerDesc.RegisterHostResult.Ok;
				answer.HTTPServerUrl = "http://" + host.IpAddres + ":" + host.Port + "/" + Uri.EscapeDataString(host.Guid);
			}
			Send(client, answer);
		}

		/// <summary>
		/// Answers the pinged addresses that are registered hosts of the game type, lowest ping
		/// first.
		/// </summary>
		private void FindGameByPing(ClientInfo client, CmdFindGameByPingDesc desc)
		{
			var known = new HashSet<IpAddres>(HostsOf(desc.GameType).Select(c => c.IpAddres));
			var found = new List<KeyValuePair<IpAddres, int>>();
			for(int i = 0; i < desc.Hosts.Count && i < desc.PingTime.Count; i++)
			{
				if(known.Remove(desc.Hosts[i]))
				{
					found.Add(new KeyValuePair<IpAddres, int>(desc.Hosts[i], desc.PingTime[i]));
				}
			}

			var answer = CmdDesc.Get<CmdHostsFoundDesc>();
			answer.HostsInfo = found.OrderBy(c => c.Value).Select(c => c.Key).ToList();
			answer.HostsCount = answer.HostsInfo.Count;
			Send(client, answer);
		}

		private IEnumerable<HostInfo> HostsOf(int gameType)
		{
			return m_hosts.Values.Where(c => c.GameType == gameType);
		}

		private static void Send(ClientInfo client, CmdDesc cmd)
		{
			int len;
			byte[] data = CmdDesc.Pack(cmd, out len);
			client.Send(data, len);
			Logger.Log(LogLayer, "Sent " + cmd.Name() + " to " + client.ID);
			cmd.ReturnToPool();
		}
	}
}
