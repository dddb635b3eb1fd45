/*
 * Reads values back from a byte array in the layout DataWriter produces, using one forward-moving
 * cursor. Init sets the array and the start position. Each Get call reads at the cursor and
 * advances it by the value's size, so values must be read in the same order and with the same
 * types they were written. Strings and byte lists carry a length prefix that is bounds-checked
 * before copying.
 */
using System;
using System.Text;
using System.Collections.Generic;
using SM_Core;

namespace SM_NetworkCore
{
    public class DataReader
    {
        #region Private Fields

        private byte[] m_byteData;
        private int m_startIndex;
        private int m_offset;

        #endregion

        public DataReader() { }

        /// <summary>
        /// Must run before any Get. Calling it again reuses the reader and resets the cursor to
        /// startIndex.
        /// </summary>
        public void Init(byte[] byteData, int startIndex = 0)
        {
            m_byteData = byteData;
            m_startIndex = startIndex;
            m_offset = startIndex;
        }

        public bool GetBool()
        {
            // Any nonzero byte reads as true.
            bool res = BitConverter.ToBoolean(m_byteData, m_offset);
            m_offset++;
            return res;
        }

        public byte GetByte()
        {
            byte res = m_byteData[m_offset];            
            m_offset++;
            return res;
        }

		public sbyte GetSByte()
		{
			sbyte res = (sbyte)m_byteData[m_offset];			
			m_offset++;
			return res;
		}

		public short GetShort()
		{
			short res = BitConverter.ToInt16(m_byteData, m_offset);			
			m_offset += 2;
			return res;
		}

		public ushort GetUShort()
		{
			ushort res = BitConverter.ToUInt16(m_byteData, m_offset);			
			m_offset += 2;
			return res;
		}

		public int GetInt()
		{
			int res = BitConverter.ToInt32(m_byteData, m_offset);			
			m_offset += 4;
			return res;
		}

		public uint GetUInt()
		{
			uint res = BitConverter.ToUInt32(m_byteData, m_offset);			
			m_offset += 4;
			return res;
		}

		public float GetFloat()
		{
			float res = BitConverter.ToSingle(m_byteData, m_offset);			
			m_offset += 4;
			return res;
		}

		public List<byte> GetByteList(List<byte> list = null)
		{
			// The count prefix is a single byte, matching DataWriter.Write(List<byte>).
			int count = GetByte();
			EnsureAvailable(count);
			if (list == null)
			{
				list = new List<byte>(count);
			} else
			{
				list.Clear();
				// Setting Capacity below the list's Count would throw, which is why Clear runs
				// first.
				list.Capacity = count;
			}
			while (count > 0)
			{
				list.Add(m_byteData[m_offset++]);
				count--;
			}
			return list;	
		}

		public long GetLong()
		{
			long res = BitConverter.ToInt64(m_byteData, m_offset);			
			m_offset += 8;
			return res;
		}

		public string GetString()
		{
			// The prefix counts bytes, not characters: "Hi" is stored as 4 and then four UTF-16
			// bytes, so 8 bytes are consumed.
			int strLen = GetInt();
			EnsureAvailable(strLen);

			string res = Encoding.Unicode.GetString(m_byteData, m_offset, strLen);
			m_offset += strLen;
			return res;
		}

		public Vector3f GetVector3f()
		{
			Vector3f res = new Vector3f();
			res.X = GetFloat();
			res.Y = GetFloat();
			res.Z = GetFloat();
			return res;
		}

		public Vector3i GetVector3i()
		{
			Vector3i res = new Vector3i();
			res.X = GetInt();
			res.Y = GetInt();
			res.Z = GetInt();
			return res;
		}

		public Vector2f GetVector2f()
		{
			Vector2f res = new Vector2f();
			res.X = GetFloat();
			res.Y = GetFloat();
			return res;
		}

		public Vector2i GetVector2i()
		{
			Vector2i res = new Vector2i();
			res.X = GetInt();
			res.Y = GetInt();
			return res;
		}

		public Quaternion GetQuaternion()
		{
			Quaternion res = new Quaternion();
			res.X = GetFloat();
			res.Y = GetFloat();
			res.Z = GetFloat();
			res.W = GetFloat();	
			return res;
		}

		public HostInfo GetHostInfo()
	    {
	        // Object-initializer members are evaluated in written order, so this sequence is the
	        // wire layout and must stay in step with DataWriter.Write(HostInfo).
	        HostInfo res = new HostInfo
	        {
	            GameType = GetInt(),
	            HostName = GetString(),
	            ArenaType = GetInt(),
                PlayersCount = GetInt(),
                PlayersLimit = GetInt(),
				IpAddres = GetIpAddres(),
				Port = GetInt(),
				Guid = GetString()
	        };
	        return res;
	    }

		public IpAddres GetIpAddres()
		{
			byte[] bytesBuffer = new byte[4];
			for (int i = 0; i < 4; ++i)
				bytesBuffer[i] = GetByte();
				
			IpAddres res = new IpAddres();
			res.SetBytes(bytesBuffer);
			return res;
		}

		/// <summary>
		/// Bytes consumed since Init: after Init(data, 10), GetInt and GetShort, the cursor is at
		/// 16, so Readed is 6.
		/// </summary>
		public int Readed
		{
			get
			{
				return m_offset - m_startIndex;
			}
		}

		private void EnsureAvailable(int count)
		{
			// Guards only the length-prefixed reads and also rejects a negative length. Fixed-size
			// reads rely on BitConverter or array indexing throwing at the buffer's end.
			if (count < 0 || m_offset < 0 || m_offset > m_byteData.Length || count > m_byteData.Length - m_offset)
				throw new ArgumentOutOfRangeException("count");
		}
    }
}
