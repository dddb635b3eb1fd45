/*
 * Ping reply with a single Int32 payload, so it packs to 8 bytes together with its type id.
 * CmdDesc.Handle recycles it without running a handler, and its ToString(StringBuilder) appends
 * nothing.
 */
using System.IO;
using System.Text;

namespace SM_NetworkCore
{
    [AssemblyIndexOrder(0)]
    public class CmdPingAnswerDesc : CmdDesc
    {
        public int SomeData { get; set; }

        public CmdPingAnswerDesc()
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
