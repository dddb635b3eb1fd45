/*
 * Ping command with a single Int32 payload, 8 bytes once packed. DelayController restarts a
 * player's outgoing timer whenever one is sent to them, and Handle recycles it unhandled.
 */
using System.IO;
using System.Text;

namespace SM_NetworkCore
{
    public class CmdPingDesc : CmdDesc
    {
        public int SomeData { get; set; }

        public CmdPingDesc()
        {
            SomeData = 0;
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            writer.Write(SomeData);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            SomeData = reader.ReadInt32();
        }

        public override StringBuilder ToString(StringBuilder sb)
        {
            return sb;
        }
    }
}
