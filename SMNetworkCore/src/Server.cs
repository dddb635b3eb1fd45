using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SM_NetworkCore
{
	/// <summary>
	/// TCP listener of the host. Each accepted client is offered to OnClientConnect, then added,
	/// started and announced through OnClientReady; a client that closes is removed.
	/// </summary>
	public class Server
	{
		private readonly Socket m_listener;
		private readonly List<ClientInfo> m_clients = new List<ClientInfo>();
		private bool m_closed = false;

		public event ClientEvent OnClientConnect;
		public event ClientEvent OnClientReady;

		/// <summary>
		/// Listens on the port at once; a port already taken throws SocketException. The
		/// DelayController is the host's and is not used here.
		/// </summary>
		public Server(int port, DelayController delayController)
		{
			m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				m_listener.Bind(new IPEndPoint(IPAddress.Any, port));
				m_listener.Listen(100);
			}
			catch(SocketException)
			{
				m_listener.Close();
				throw;
			}

			AcceptNext();
		}

		/// <summary>
		/// A copy, so a caller can enumerate it while clients come and go.
		/// </summary>
		public List<ClientInfo> Clients
		{
			get
			{
				lock(m_clients)
				{
					return new List<ClientInfo>(m_clients);
				}
			}
		}

		public ClientInfo this[int id]
		{
			get
			{
				lock(m_clients)
				{
					return m_clients.Find(c => c.ID == id);
				}
			}
		}

		public bool ContainsClient(int id)
		{
			return this[id] != null;
		}

		public bool ContainsClient(ClientInfo client)
		{
			lock(m_clients)
			{
				return m_clients.Contains(client);
			}
		}

		/// <summary>
		/// Stops listening and closes every client.
		/// </summary>
		public void Close()
		{
			m_closed = true;
			m_listener.Close();

			foreach(ClientInfo client in Clients)
			{
				client.Close("Server closed.");
			}
		}

		private void AcceptNext()
		{
			try
			{
				m_listener.BeginAccept(OnAccepted, null);
			}
			catch(ObjectDisposedException)
			{
			}
		}

		private void OnAccepted(IAsyncResult ar)
		{
			Socket socket;
			try
			{
				socket = m_listener.EndAccept(ar);
			}
			catch(ObjectDisposedException)
			{
				return;
			}
			catch(SocketException)
			{
				AcceptNext();
				return;
			}

			AcceptNext();

			if(m_closed)
			{
				socket.Close();
				return;
			}

			socket.NoDelay = true;
			var client = new ClientInfo(socket, false);

			if(!Raise(OnClientConnect, client))
			{
				client.Close("Rejected by server.");
				return;
			}

			client.OnClose += OnClientClose;
			lock(m_clients)
			{
				m_clients.Add(client);
			}
			client.BeginReceive();

			Raise(OnClientReady, client);
		}

		private bool Raise(ClientEvent handlers, ClientInfo client)
		{
			if(handlers == null)
			{
				return true;
			}

			foreach(ClientEvent handler in handlers.GetInvocationList())
			{
				if(!handler(this, client))
				{
					return false;
				}
			}
			return true;
		}

		private void OnClientClose(ClientInfo client)
		{
			lock(m_clients)
			{
				m_clients.Remove(client);
			}
		}
	}
}
