/*
 * Builds a message by appending values to a growable byte list in call order. GetBytes copies the
 * result out, and Reset empties the list for reuse. Each Write mirrors a DataReader Get with the
 * same sizes, length prefixes and field order, so matching Get calls recover the values.
 */
using System;
using System.Text;
using System.Collections.Generic;
using SM_Core;

namespace SM_NetworkCore
{
    public class DataWriter
    {
        private List<byte> m_data;
        public DataWriter()
        {
            m_data = new List<byte>();
            Reset();
        }

        public void Reset()
        {
            m_data.Clear();
        }

        public byte[] GetBytes()
        {
            // ToArray returns a copy, so later writes do not alter an array already handed out.
            return m_data.ToArray();
        }

        #region Write

        public void Write(bool value)
        {
            // BitConverter emits one byte here: 1 for true, 0 for false.
            AddBytes(BitConverter.GetBytes(value));
        }

        public void Write(byte value)
		{
			AddBytes(new byte[] {value});
		}

		public void Write(sbyte value)
		{
			AddBytes(new byte[] {(byte)value});
		}

		public void Write(short value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(ushort value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(float value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(int value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(uint value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(long value)
		{
			AddBytes(BitConverter.GetBytes(value));
		}

		public void Write(string value)
		{
			// Null goes out as an empty string, so the reader gets "" back rather than null.
			if (value == null)
				value = "";
			// The prefix counts UTF-16 bytes, the unit DataReader.GetString expects.
			int bytesCount = Encoding.Unicode.GetByteCount(value);
			Write(bytesCount);
			AddBytes(Encoding.Unicode.GetBytes(value));			
		}

		public void Write(Vector3f vector)
		{
			Write(vector.X);
			Write(vector.Y);
			Write(vector.Z);
		}

		public void Write(Vector3i vector)
		{
			Write(vector.X);
			Write(vector.Y);
			Write(vector.Z);
		}

		public void Write(Vector2f vector)
		{
			Write(vector.X);
			Write(vector.Y);
		}

		public void Write(Vector2i vector)
		{
			Write(vector.X);
			Write(vector.Y);
		}

		public void Write(Quaternion quaternion)
		{
			Write(quaternion.X);
			Write(quaternion.Y);
			Write(quaternion.Z);
            Write(quaternion.W);
		}

	    /// <summary>
	    /// The field order must match DataReader.GetHostInfo exactly.
	    /// </summary>
	    public void Write(HostInfo hostData)
	    {
	        Write(hostData.GameType);
	        Write(hostData.HostName);
	        Write(hostData.ArenaType);
            Write(hostData.PlayersCount);
            Write(hostData.PlayersLimit);
			Write(hostData.IpAddres);
			Write(hostData.Port);
			Write(hostData.Guid);
	    }

		public void Write(IpAddres ipAddres)
		{
			// Exactly four bytes are written, the count GetIpAddres reads back.
			for (int i = 0; i < 4; ++i)
				Write(ipAddres.GetBytes()[i]);
		}

		/// <summary>
		/// Write byte-list to buffer
		/// </summary>
		public void Write(List<byte> list)
		{
			// One-byte count prefix, read back by DataReader.GetByteList.
			m_data.Add((byte)list.Count);
			m_data.AddRange(list);
		}

        #endregion

        private void AddBytes(byte[] bytes)
        {
            m_data.AddRange(bytes);
        }
    }
}
