/*
 * Socket extension helpers. ConnectAsync reports through one callback whether the connect finishes
 * at once or later. SendExt starts a send without waiting for it. ReceiveSync wraps the blocking
 * receive calls. The timeout fields are mutable statics in milliseconds.
 */
using System.Net;
using System.Net.Sockets;
using SM_Core;

namespace SM_NetworkCore
{
	public static class NetworkExt
	{
		public static int SendSyncTimeout = 10500;
		public static int ReceiveTimeout = 10500;

		private static readonly System.TimeSpan ConnectionTimeout = System.TimeSpan.FromSeconds(10);

		public static void ConnectAsync(this Socket socket, string address, int port, System.EventHandler<SocketAsyncEventArgs> callback)
		{
			// IPAddress.Parse throws FormatException on a malformed address, before any connect
			// starts.
			ConnectAsync(socket, new IPEndPoint(IPAddress.Parse(address), port), callback);
		}

		public static void ConnectAsync(this Socket socket, IPEndPoint endpoint, System.EventHandler<SocketAsyncEventArgs> callback)
		{
			SocketAsyncEventArgs connectionEvent = new SocketAsyncEventArgs();
			connectionEvent.Completed += callback;
			connectionEvent.RemoteEndPoint = endpoint;

			// ConnectAsync returns false when the connect completed synchronously. In that case
			// Completed will not fire, so the handler is removed and the callback is invoked
			// directly with the socket as sender.
			if(!socket.ConnectAsync(connectionEvent))
			{
				connectionEvent.Completed -= callback;
				callback(socket, connectionEvent);
			}
		}

		public static void SendExt(this Socket socket, byte[] buffer)
		{
			SendExt(socket, buffer, buffer.Length);
		}

		public static void SendExt(this Socket socket, byte[] buffer, int size)
		{
			// The socket is passed as state so that OnAsyncSended can call EndSend on it.
			socket.BeginSend(buffer, 0, size, SocketFlags.None, OnAsyncSended, socket);
		}

		/// <summary>
		/// Failures from EndSend are logged as warnings and not rethrown, so the caller of SendExt
		/// never sees them.
		/// </summary>
		static void OnAsyncSended(System.IAsyncResult ar)
		{
			try
			{
				((Socket)ar.AsyncState).EndSend(ar);
			}
			catch(System.Exception ex)
			{
				Logger.LogWarning("Failed EndSend: " + ex);
			}
		}

		/// <summary>
		/// Blocks until data arrives. It returns the number of bytes read, which is 0 when the
		/// remote side has closed.
		/// </summary>
		public static int ReceiveSync(this Socket socket, byte[] buffer)
		{
			return socket.Receive(buffer);
		}

		public static int ReceiveSync(this Socket socket, byte[] buffer, int size)
		{
			return socket.Receive(buffer, size, SocketFlags.None);
		}
	}
}
