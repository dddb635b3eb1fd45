using System;
using System.IO;
using System.Linq;
using System.Text;
using SM_Core;

namespace SM_NetworkCore
{
	/// <summary>
	/// Class with info about host. Include host name, host guid, current players count and players limit. 
	/// </summary>
	public class HostInfo : IBinaryData
	{
		public string HostName { get; set; }
		public string Guid { get; set; }
		public int PlayersCount { get; set; }
		public int PlayersLimit { get; set; }
		public IpAddres IpAddres { get; set; }
		public int Port { get; set; }
		public int GameType { get; set; }
		public int ArenaType { get; set; }
		
		/// <summary>
		/// The type that GetHostInfo creates, so setting a subclass here makes every later
		/// GetHostInfo call build that subclass.
		/// </summary>
		public static Type HostInfoType { get; set; }
		
		/// <summary>
		/// Create default <see cref="HostInfo"/> with zero fields.
		/// </summary>
		public HostInfo()
		{
			this.HostName = String.Empty;
			this.Guid = String.Empty;
			this.PlayersCount = 0;
			this.PlayersLimit = 0;
			this.IpAddres = default(IpAddres);
			this.Port = 0;
		}

		static HostInfo()
		{
			HostInfoType = typeof (HostInfo);
		}

		/// <summary>
		/// T has to be HostInfoType or one of its base types, or the cast throws
		/// InvalidCastException; HostInfoType also needs a public parameterless constructor.
		/// </summary>
		public static T GetHostInfo<T>() where T : HostInfo
		{
			return (T) Activator.CreateInstance(HostInfoType);
		}

		/// <summary>
		/// Functions for read stuff from <see cref="BinaryReader"/>. Should be the same to <see cref="WriteTo"/>.
		/// </summary>
		/// <param name="reader"><see cref="BinaryReader"/></param>
		public virtual void ReadFrom(BinaryReader reader)
		{
			// The field order has to match WriteTo exactly: name, guid, count, limit, four IP
			// bytes, then port.
			this.HostName = reader.ReadString();
			this.Guid = reader.ReadString();
			this.PlayersCount = reader.ReadInt32();
			this.PlayersLimit = reader.ReadInt32();
			var ipAddres = new IpAddres();
			ipAddres.ReadFrom(reader);
			this.IpAddres = ipAddres;
			this.Port = reader.ReadInt32();
		}

		/// <summary>
		/// Functions for write stuff into <see cref="BinaryWriter"/>. Should be the same to <see cref="ReadFrom"/>.
		/// </summary>
		/// <param name="writer"><see cref="BinaryWriter"/></param>
		public virtual void WriteTo(BinaryWriter writer)
		{
			// A null HostName or Guid makes BinaryWriter throw, which is why the constructor
			// starts both as empty strings.
			writer.Write(this.HostName);
			writer.Write(this.Guid);
			writer.Write(this.PlayersCount);
			writer.Write(this.PlayersLimit);
			// The cast picks the IBinaryData overload of Write, so the address goes out as its
			// four raw bytes.
			writer.Write((IBinaryData)this.IpAddres);
			writer.Write(this.Port);
		}
		
		/// <summary>
		/// Debug function. Write info about host into <see cref="StringBuilder"/>.
		/// </summary>
		/// <param name="sb">String builder</param>
		/// <returns>String builder with host info</returns>
		public virtual StringBuilder ToString(StringBuilder sb)
		{
			
			sb.AppendLine("Host info:");
			sb.Append("Host name = ").AppendLine(this.HostName);
			sb.Append("Guid = ").AppendLine(this.Guid);
			sb.Append("Players count = ").AppendLine(this.PlayersCount.ToString());
			sb.Append("Players limit = ").AppendLine(this.PlayersLimit.ToString());
			sb.Append("IP address = ").AppendLine(this.IpAddres.ToString());
			sb.Append("Port = ").AppendLine(this.Port.ToString());
			return sb;
		}

		/// <summary>
		/// Function must return additional properties for host.
		/// Using for debug purpose.
		/// </summary>
		/// <returns></returns>
		public virtual string GetAdditionalProperties()
		{
			return String.Empty;
		}
	}
}
