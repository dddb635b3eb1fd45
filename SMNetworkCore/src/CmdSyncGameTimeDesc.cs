using System.IO;
using System.Text;

namespace SM_NetworkCore
{
    /// <summary>
    /// Клиент запрашивает несколько раз текущее серверное время,
    /// чтобы рассчитать задержку, для установки
    /// синхронизированного игрового времени
    /// </summary>
    public class CmdSyncGameTimeDesc : CmdDesc
    {
        public float HostTime { get; set; }
        public float ClientTime { get; set; }

        public CmdSyncGameTimeDesc()
        {

        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            // The field order, host time then client time, must match ReadFrom.
            writer.Write(HostTime);
            writer.Write(ClientTime);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            HostTime = reader.ReadSingle();
            ClientTime = reader.ReadSingle();
        }

        /// <summary>
        /// This overrides the base ToString, so the pooled StringBuilder overload is bypassed here.
        /// </summary>
        public override string ToString()
        {
            return "HostTime: " + HostTime + ";\n"
                 + "ClientTime: " + ClientTime;
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            // One line for each value, as label and value.
            sb.Append("Host time = ").Append(HostTime).AppendLine();
            sb.Append("Client time = ").Append(ClientTime).AppendLine();
            return sb;
        }
    }
}
