/*
 * Defines the commands exchanged between game clients and the master server. Each one pairs a
 * WriteTo, which serializes its fields after the base command's part, with a ReadFrom that must
 * read the same fields in the same order. Two wire layouts coexist. A few commands write ints
 * straight onto the BinaryWriter, while most pass their fields through WriteData into a
 * length-prefixed block that ReadData reads back, and hosts and addresses are only ever sent that
 * second way. Lists go as a count followed by that many items, and ToString(StringBuilder) appends
 * a short readable form of the fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using SM_NetworkCore;

namespace SM_MasterServerCommands
{
    // Server to client.

    public class CmdConnectedToMasterServerDesc : CmdMasterServerDesc
    {
        /// <summary>
        /// The new modifier hides the static CmdDesc.Version inside this class, so Version here
        /// means this property, the number that travels in the payload.
        /// </summary>
        public new int Version { get; set; }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            // Written straight onto the writer rather than through WriteData, so ReadFrom takes it
            // back with a plain ReadInt32 right after the base part.
            writer.Write(Version);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            Version = reader.ReadInt32();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb.Append("Version = ").Append(Version);
        }
    }

    public class CmdRegisterHostAnswerDesc : CmdMasterServerDesc
    {
        /// <summary>
        /// Sent as its int value, Ok as 0 and Rejected as 1, so reordering or inserting members
        /// changes what the other side decodes.
        /// </summary>
        public enum RegisterHostResult
        {
            Ok,
            Rejected
        }

        public RegisterHostResult RegisterHostAnswer { get; set; }
        public string HTTPServerUrl { get; set; }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                d.Write((int)RegisterHostAnswer);
                d.Write(HTTPServerUrl);
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            // The cast checks nothing: a number outside the enum, such as 5, becomes an unnamed
            // RegisterHostResult value rather than an error.
            RegisterHostAnswer = (RegisterHostResult)d.GetInt();
            HTTPServerUrl = d.GetString();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb.Append("Answer = ").Append(RegisterHostAnswer).Append("; Url = ").Append(HTTPServerUrl);
        }
    }

    public class CmdHostListDesc : CmdMasterServerDesc
    {
        public List<HostInfo> HostList { get; set; }

        public CmdHostListDesc()
        {
            HostList = new List<HostInfo>();
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                // The count goes first so ReadFrom knows how many HostInfo records follow in the
                // block; three hosts give 3 and then three records.
                d.Write(HostList.Count);
                foreach(HostInfo host in HostList)
                {
                    d.Write(host);
                }
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            int count = d.GetInt();
            // A fresh list replaces whatever the object held, and a count of zero or less leaves
            // it empty because the loop never runs.
            HostList = new List<HostInfo>();
            for(int i = 0; i < count; i++)
            {
                HostList.Add(d.GetHostInfo());
            }
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            // The count ends its own line, and each host then appends itself through
            // HostInfo.ToString(sb), so two hosts print "Hosts = 2" followed by both records.
            sb.Append("Hosts = ").AppendLine(HostList.Count.ToString());
            foreach(HostInfo host in HostList)
            {
                host.ToString(sb);
            }
            return sb;
        }
    }

    public class CmdGameFoundDesc : CmdMasterServerDesc
    {
        public bool GameFound { get; set; }
        public HostInfo HostInfo { get; set; }

        public CmdGameFoundDesc()
        {
            HostInfo = new HostInfo();
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                // The flag and a HostInfo are written whatever the flag says, so the reader always
                // consumes exactly one host record after it.
                d.Write(GameFound);
                d.Write(HostInfo);
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            GameFound = d.GetBool();
            HostInfo = d.GetHostInfo();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            sb.Append("Game found = ").AppendLine(GameFound.ToString());
            return HostInfo.ToString(sb);
        }
    }

    public class CmdHostsFoundDesc : CmdMasterServerDesc
    {
        /// <summary>
        /// HostsCount is a number of its own and is not derived from HostsInfo; both are sent, so
        /// HostsCount 5 with two addresses writes 5, 2 and the two addresses.
        /// </summary>
        public int HostsCount { get; set; }
        public List<IpAddres> HostsInfo { get; set; }

        public CmdHostsFoundDesc()
        {
            HostsInfo = new List<IpAddres>();
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                d.Write(HostsCount);
                d.Write(HostsInfo.Count);
                foreach(IpAddres host in HostsInfo)
                {
                    d.Write(host);
                }
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            HostsCount = d.GetInt();
            int count = d.GetInt();
            HostsInfo = new List<IpAddres>();
            for(int i = 0; i < count; i++)
            {
                HostsInfo.Add(d.GetIpAddres());
            }
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            // Prints HostsCount, not the number of addresses in HostsInfo, and then each address.
            sb.Append("Hosts count = ").AppendLine(HostsCount.ToString());
            foreach(IpAddres host in HostsInfo)
            {
                host.ToString(sb);
            }
            return sb;
        }
    }

    // Client to server.

    public class CmdRegisterHostDesc : CmdMasterServerDesc
    {
        public HostInfo HostInfo { get; set; }

        public CmdRegisterHostDesc()
        {
            HostInfo = new HostInfo();
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            // Even a single HostInfo goes inside a length-prefixed block, so it keeps the
            // DataWriter layout.
            WriteData(writer, d => d.Write(HostInfo));
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            // ReadData consumes the whole block by its length prefix before the host is taken from
            // it.
            HostInfo = ReadData(reader).GetHostInfo();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return HostInfo.ToString(sb);
        }
    }

    /// <summary>
    /// Has no fields of its own: the inherited WriteTo and ReadFrom carry the whole command, and
    /// ToString appends nothing.
    /// </summary>
    public class CmdUnregisterHostDesc : CmdMasterServerDesc
    {
        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb;
        }
    }

    public class CmdUpdateHostDesc : CmdMasterServerDesc
    {
        public int PlayersCount { get; set; }
        public int PlayersLimit { get; set; }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            // Two raw ints follow the base part, and ReadFrom reads them back in this order, count
            // before limit.
            writer.Write(PlayersCount);
            writer.Write(PlayersLimit);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            PlayersCount = reader.ReadInt32();
            PlayersLimit = reader.ReadInt32();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            // With 3 players and a limit of 4 this prints "Players = 3/4".
            return sb.Append("Players = ").Append(PlayersCount).Append('/').Append(PlayersLimit);
        }
    }

    public class CmdRequestHostListDesc : CmdMasterServerDesc
    {
        public int GameType { get; set; }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            writer.Write(GameType);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            GameType = reader.ReadInt32();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb.Append("Game type = ").Append(GameType);
        }
    }

    public class CmdFindGameDesc : CmdMasterServerDesc
    {
        public int MpuID { get; set; }
        /// <summary>
        /// Sent and read like the other fields, but ToString leaves it out.
        /// </summary>
        public string MpuToken { get; set; }
        public int GameType { get; set; }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                d.Write(MpuID);
                d.Write(MpuToken);
                d.Write(GameType);
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            MpuID = d.GetInt();
            MpuToken = d.GetString();
            GameType = d.GetInt();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb.Append("MpuID = ").Append(MpuID).Append("; Game type = ").Append(GameType);
        }
    }

    /// <summary>
    /// Hosts[i] was pinged in PingTime[i].
    /// </summary>
    public class CmdFindGameByPingDesc : CmdMasterServerDesc
    {
        public int MpuID { get; set; }
        public string MpuToken { get; set; }
        public int GameType { get; set; }
        /// <summary>
        /// This number is separate from Hosts.Count; both are sent, and nothing here keeps them
        /// equal.
        /// </summary>
        public int HostCount { get; set; }
        public List<IpAddres> Hosts { get; set; }
        public List<int> PingTime { get; set; }

        public CmdFindGameByPingDesc()
        {
            Hosts = new List<IpAddres>();
            PingTime = new List<int>();
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            WriteData(writer, d =>
            {
                d.Write(MpuID);
                d.Write(MpuToken);
                d.Write(GameType);
                d.Write(HostCount);
                // Each list carries its own count, so Hosts and PingTime can differ in length on
                // the wire, and pairing Hosts[i] with PingTime[i] depends on the sender filling
                // both in the same order.
                d.Write(Hosts.Count);
                foreach(IpAddres host in Hosts)
                {
                    d.Write(host);
                }
                d.Write(PingTime.Count);
                foreach(int ping in PingTime)
                {
                    d.Write(ping);
                }
            });
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            DataReader d = ReadData(reader);
            MpuID = d.GetInt();
            MpuToken = d.GetString();
            GameType = d.GetInt();
            HostCount = d.GetInt();
            Hosts = new List<IpAddres>();
            // Counts down from the value read, so a count of zero or less reads nothing and leaves
            // the list empty.
            for(int count = d.GetInt(); count > 0; count--)
            {
                Hosts.Add(d.GetIpAddres());
            }
            PingTime = new List<int>();
            for(int count = d.GetInt(); count > 0; count--)
            {
                PingTime.Add(d.GetInt());
            }
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            sb.Append("MpuID = ").Append(MpuID).Append("; Game type = ").AppendLine(GameType.ToString());
            // Stops at the shorter list, so three hosts with two ping times print only two
            // "address = ping" lines.
            for(int i = 0; i < Hosts.Count && i < PingTime.Count; i++)
            {
                // Uses IpAddres's parameterless ToString here, unlike the other commands, which
                // append addresses through ToString(sb).
                sb.Append(Hosts[i].ToString()).Append(" = ").AppendLine(PingTime[i].ToString());
            }
            return sb;
        }
    }
}
