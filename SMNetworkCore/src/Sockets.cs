using System.Net.Sockets;

namespace SM_NetworkCore
{
	public static class Sockets
	{
		/// <summary>
		/// A TCP socket connected to address:port, or null when the connection fails.
		/// </summary>
		public static Socket CreateTCPSocket(string address, int port)
		{
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.NoDelay = true;
			try
			{
				socket.Connect(address, port);
				return socket;
			}
			catch(SocketException)
			{
				socket.Close();
				return null;
			}
		}
	}
}
