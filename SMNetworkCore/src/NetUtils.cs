using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;

namespace SM_NetworkCore
{
	public static class NetUtils
	{
		/// <summary>
		/// Works only for IPEndPoint; any other EndPoint type throws InvalidCastException.
		/// </summary>
		public static string IpAddress(this EndPoint endPoint)
		{
			return ((IPEndPoint) endPoint).Address.ToString();
		}

		public static int Port(this EndPoint endPoint)
		{
			return ((IPEndPoint) endPoint).Port;
		}

		public static string RemoteIpAddres(this ClientInfo clientInfo)
		{
			// Throws if the socket is not connected, since RemoteEndPoint is then null.
			return clientInfo.Socket.RemoteEndPoint.IpAddress();
		}

		public static int RemotePort(this ClientInfo clientInfo)
		{
			return clientInfo.Socket.RemoteEndPoint.Port();
		}

		public static string RemoteInfo(this ClientInfo clientInfo)
		{
			return string.Format("[{0}:{1}]", clientInfo.RemoteIpAddres(), clientInfo.RemotePort());
		}

		public static IPAddress GetDefaultGateway()
		{
			// The first active interface that has a gateway; the result is null when there is none.
			NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(c => c.OperationalStatus == OperationalStatus.Up && c.GetIPProperties().GatewayAddresses.Count > 0);
			if(card == null)
				return null;

			GatewayIPAddressInformation address = card.GetIPProperties().GatewayAddresses.FirstOrDefault();
			return address != null ? address.Address : null;
		}

		public static int GetFreePort()
		{
			// Port 0 lets the OS pick a free port, and the port can be taken again once the socket
			// is closed.
			var endPoint = new IPEndPoint(IPAddress.Loopback, 0);
			var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			socket.Bind(endPoint);

			var fPort = ((IPEndPoint)socket.LocalEndPoint).Port;
			socket.Close();
			return fPort; 
		}

		public static int GetFreePort(int startPort, int endPort)
		{
			// The bounds can be given in either order, and both ends are included in the search.
			int first = startPort < endPort ? startPort : endPort;
			int last = endPort > startPort ? endPort : startPort;
			IPAddress localAddress = IPAddress.Loopback;

			int lastPort = first;
			while(lastPort <= last)
			{
				Socket sock = null;
				try
				{
					sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					sock.Bind(new IPEndPoint(localAddress, lastPort));
					sock.Close();
					return lastPort;
				}
				catch
				{
					if(sock != null)
						sock.Close();
				}
				lastPort++;
			}
			// -1 means no port in the range could be bound on the loopback address.
			return -1;
		}

		/// <summary>
		/// иногда, в случае 64битного окружения ОС, юнити-процес работает в 32битном режиме
		/// соответсвенно код в таком режиме не может корректно работь с системными и сетевыми функциями
		/// это фукнция позволяет определить, находимся ли мы в 64битном окружении или нет
		/// </summary>
		public static bool Is64BitPlatform()
		{
			// A 64-bit process is on a 64-bit OS. The variable is set only for a 32-bit process
			// running on 64-bit Windows.
			string wow64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
			return IntPtr.Size == 8 || (!string.IsNullOrEmpty(wow64) && wow64.Substring(0, 3) != "x86");
		}
	}
}
