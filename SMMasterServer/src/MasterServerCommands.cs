using System;
using System.IO;
using SM_NetworkCore;

namespace SM_MasterServerCommands
{
    /// <summary>
    /// Registers the master-server commands of this assembly, with ids clear of SM_NetworkCore's.
    /// </summary>
    public class MasterServerCommands : DescContainer
    {
        public MasterServerCommands()
            : base(100)
        {
        }
    }

    /// <summary>
    /// Base of the master-server commands. ClientInfo is the connection the command came in on;
    /// the reader sets it before Handle.
    /// </summary>
    public abstract class CmdMasterServerDesc : CmdDesc
    {
        public ClientInfo ClientInfo { get; set; }

        /// <summary>
        /// Writes what the DataWriter collects, its length first, so hosts and addresses keep the
        /// layout of DataWriter.Write(HostInfo) and Write(IpAddres).
        /// </summary>
        protected static void WriteData(BinaryWriter writer, Action<DataWriter> write)
        {
            var data = new DataWriter();
            write(data);
            byte[] bytes = data.GetBytes();
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        protected static DataReader ReadData(BinaryReader reader)
        {
            var data = new DataReader();
            data.Init(reader.ReadBytes(reader.ReadInt32()));
            return data;
        }
    }
}
