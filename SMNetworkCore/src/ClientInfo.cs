using System;
using System.Net.Sockets;
using System.Threading;
using SM_Core;

namespace SM_NetworkCore
{
	/// <summary>
	/// One TCP connection. Send frames each message with its length first, and the receive loop
	/// raises OnReadBytes once per whole message, however the stream was cut.
	/// </summary>
	public class ClientInfo
	{
		private const int HeaderSize = sizeof(int);

		/// <summary>
		/// Ids start above 1, which the host keeps for itself.
		/// </summary>
		private static int sm_lastId = 1;

		private readonly object m_closeLocker = new object();
		private readonly object m_sendLocker = new object();
		private readonly byte[] m_readBuffer = new byte[8192];
		private byte[] m_received = new byte[8192];
		private int m_receivedLen = 0;
		private bool m_closed = false;

		public event ConnectionClosed OnClose;
		public event ConnectionReadBytes OnReadBytes;

		public ClientInfo(Socket socket, bool startNow)
		{
			ID = Interlocked.Increment(ref sm_lastId);
			Socket = socket;

			if(startNow)
			{
				BeginReceive();
			}
		}

		public int ID { get; private set; }
		public Socket Socket { get; private set; }
		public string CloseReason { get; private set; }

		public void BeginReceive()
		{
			try
			{
				Socket.BeginReceive(m_readBuffer, 0, m_readBuffer.Length, SocketFlags.None, OnReceived, null);
			}
			catch(Exception e)
			{
				Close(e.Message);
			}
		}

		public void Send(byte[] data, int len)
		{
			var packet = new byte[HeaderSize + len];
			Buffer.BlockCopy(BitConverter.GetBytes(len), 0, packet, 0, HeaderSize);
			Buffer.BlockCopy(data, 0, packet, HeaderSize, len);

			try
			{
				lock(m_sendLocker)
				{
					Socket.Send(packet);
				}
			}
			catch(Exception e)
			{
				Close(e.Message);
			}
		}

		public void Close()
		{
			Close("Closed.");
		}

		/// <summary>
		/// Closes the socket and raises OnClose once; a second call does nothing.
		/// </summary>
		public void Close(string reason)
		{
			lock(m_closeLocker)
			{
				if(m_closed)
				{
					return;
				}
				m_closed = true;
				CloseReason = reason;
			}

			try
			{
				Socket.Shutdown(SocketShutdown.Both);
			}
			catch(Exception)
			{
			}
			Socket.Close();

			ConnectionClosed onClose = OnClose;
			if(onClose != null)
			{
				onClose(this);
			}
		}

		private void OnReceived(IAsyncResult ar)
		{
			int read;
			try
			{
				read = Socket.EndReceive(ar);
			}
			catch(Exception e)
			{
				Close(e.Message);
				return;
			}

			if(read <= 0)
			{
				Close("Connection closed by remote side.");
				return;
			}

			if(m_receivedLen + read > m_received.Length)
			{
				Array.Resize(ref m_received, Math.Max(m_received.Length * 2, m_receivedLen + read));
			}
			Buffer.BlockCopy(m_readBuffer, 0, m_received, m_receivedLen, read);
			m_receivedLen += read;

			if(ReadMessages())
			{
				BeginReceive();
			}
		}

		/// <summary>
		/// Raises OnReadBytes for every whole message received so far and keeps the rest. Returns
		/// false when the connection was closed.
		/// </summary>
		private bool ReadMessages()
		{
			int offset = 0;
			while(m_receivedLen - offset >= HeaderSize)
			{
				int len = BitConverter.ToInt32(m_received, offset);
				if(len < 0)
				{
					Close("Invalid message length " + len + ".");
					return false;
				}
				if(m_receivedLen - offset - HeaderSize < len)
				{
					break;
				}

				var message = new byte[len];
				Buffer.BlockCopy(m_received, offset + HeaderSize, message, 0, len);
				offset += HeaderSize + len;

				ConnectionReadBytes onReadBytes = OnReadBytes;
				if(onReadBytes != null)
				{
					try
					{
						onReadBytes(this, message, len);
					}
					catch(Exception e)
					{
						Logger.LogError("Error while handling data from client " + ID + ": " + e);
					}
				}
			}

			Buffer.BlockCopy(m_received, offset, m_received, 0, m_receivedLen - offset);
			m_receivedLen -= offset;

			lock(m_closeLocker)
			{
				return !m_closed;
			}
		}
	}
}
