using System;
using System.IO;
using System.Linq;
using SM_Core;
using System.Text;

namespace SM_NetworkCore
{
	public struct IpAddres : IBinaryData
	{
		private String m_ipString;

		private byte[] m_ipBytes;

		public static readonly IpAddres Zero = Parse("0.0.0.0");
		public static readonly IpAddres Localhost = Parse("127.0.0.1");

		public static bool TryParse(string ipAddres, out IpAddres result)
		{
			result = new IpAddres();
			result.Init();

			if(ipAddres == null)
			{
				return false;
			}

			var s = ipAddres.Split('.');
			if(s.Length != 4)
			{
				return false;
			}

			for(int i = 0; i < 4; i++)
			{
				if(!byte.TryParse(s[i], out result.m_ipBytes[i]))
				{
					return false;
				}
			}

			result.Format();

			return true;
		}

		/// <summary>
		/// Parse does no count check. Fewer than four parts or a bad number throws, and parts past
		/// the fourth are not read.
		/// </summary>
		public static IpAddres Parse(string ipAddres)
		{
			var result = new IpAddres();
			result.Init();
			var s = ipAddres.Split('.');
			for(int i = 0; i < 4; i++)
			{
				result.m_ipBytes[i] = byte.Parse(s[i]);
			}
			result.Format();
			return result;
		}

		public static explicit operator string(IpAddres ipAddres)
		{
			return ipAddres.ToString();
		}

		public static explicit operator IpAddres(string ipAddres)
		{
			return Parse(ipAddres);
		}

		void Init()
		{
			m_ipString = "0.0.0.0";
			m_ipBytes = new byte[4];
		}

		public override string ToString()
		{
			if(m_ipBytes == null)
				Init();

			return m_ipString;
		}

		public override bool Equals(object obj)
		{
			if(m_ipString == null)
				Init();

			// Compares the dotted string to obj, or to obj's dotted string when obj is another
			// IpAddres, so it is true for a matching string or address.
			return m_ipString.Equals(obj is IpAddres ? obj.ToString() : obj);
		}

		public override int GetHashCode()
		{
			if(m_ipString == null)
				Init();

			return m_ipString.GetHashCode();
		}

		void Format()
		{
			m_ipString = String.Format("{0}.{1}.{2}.{3}", m_ipBytes[0], m_ipBytes[1], m_ipBytes[2], m_ipBytes[3]);
		}

		internal byte[] GetBytes()
		{
			if(m_ipBytes == null)
				Init();

			return m_ipBytes;
		}

		/// <summary>
		/// A null array resets the value to 0.0.0.0. Otherwise the array must have length 4 and is
		/// kept as is, not copied.
		/// </summary>
		internal void SetBytes(byte[] bytes)
		{
			if(bytes == null)
			{
				Init();
			}
			else
			{
				if(m_ipBytes == null)
				{
					Init();
				}
				if(bytes.Length != 4)
				{
					throw new ArgumentException("Length for ip addres must be quil to 4.");
				}
				m_ipBytes = bytes;
				Format();
			}
		}

		public void ReadFrom(BinaryReader reader)
		{
			var b = new byte[4];
			for(int i = 0; i < 4; i++)
			{
				b[i] = reader.ReadByte();
			}
			// ReadFrom consumes exactly four bytes from the reader.
			this.SetBytes(b);
		}

		public void WriteTo(BinaryWriter writer)
		{
			for(int i = 0; i < 4; i++)
			{
				writer.Write(this.GetBytes()[i]);
			}
		}

		public StringBuilder ToString(StringBuilder sb)
		{
			sb.Append("ip = ").AppendLine(m_ipString);
			return sb;
		}
	}
}
