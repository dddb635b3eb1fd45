/*
 * Base for network commands ("descs") that serialize themselves to bytes and are handed out from
 * per-type pools owned by a static CommandController. Pack writes a command's Int32 type id
 * followed by its WriteTo payload into a per-thread stream. Unpack reads the id, takes a pooled
 * instance of the type registered for it and fills that instance through ReadFrom. Handle then
 * runs the handler attached to the instance and puts the instance back into its pool, so a command
 * object should not be touched after Handle or ReturnToPool.
 */
#define LOGGER_DEBUG_ENABLE

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SM_Core;

namespace SM_NetworkCore
{
    public abstract class CmdDesc : IBinaryData
    {
        /// <summary>
        /// Runs once, before the first use of a CmdDesc static member or subclass constructor. The
        /// CommandController field initializer has already run by then, so Init registers the
        /// controller's own descs into a live instance.
        /// </summary>
        static CmdDesc()
        {
            CommandController.Init();
        }

        /// <summary>
        /// One stream per thread, created lazily by Stream. Each Pack or Unpack on a thread rewinds
        /// and truncates it, so calls on different threads never share a buffer.
        /// </summary>
        [ThreadStatic]
        private static StaticThreadMemoryStream sm_stream;
        private static int sm_version = 1;
        private static INetworkChecker sm_networkChecker;

        internal static CommandController CommandController = new CommandController();

        private string m_name = null;
        private StringBuilder m_sb = new StringBuilder();

        /// <summary>
        /// Looks up the id registered for the concrete subclass; an unregistered type gets -1.
        /// </summary>
        protected CmdDesc()
        {
            AssembleType = CommandController.GetType(GetType());
        }

        public static INetworkChecker NetworkChecker
        {
            get { return sm_networkChecker; }
            set { sm_networkChecker = value; }
        }

        public static int Version
        {
            get { return sm_version; }
            set { sm_version = value; }
        }

        public int AssembleType { get; private set; }

        public int From { get; set; }

        internal CmdHandlerBase Handler { get; set; }

        private static StaticThreadMemoryStream Stream
        {
            get
            {
                if(sm_stream == null) { sm_stream = new StaticThreadMemoryStream(); }
                return sm_stream;
            }
        }

        public static void LoadDescs(DescContainer descContainer)
        {
            CommandController.LoadDescs(descContainer);
        }

        /// <summary>
        /// Load all handlers from assembly
        /// </summary>
        /// <param name="from">Assembly</param>
        public static void LoadHandlers(Assembly from)
        {
            CommandController.LoadHandlers(from);
        }

        public static T Get<T>() where T: CmdDesc
        {
            return CommandController.GetCmd<T>();
        }

        public static CmdDesc GetDesc(Int32 descType)
        {
            return CommandController.GetDesc(descType);
        }

        public static Type[] GetAllDescs()
        {
            return CommandController.GetAllDesc();
        }

        public static CmdDesc GetDesc(Type cmdDesc)
        {
            return CommandController.GetDesc(cmdDesc);
        }

        /// <summary>
        /// Пек. Без пака version.
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="len">длинна </param>
        public static Byte[] Pack(CmdDesc desc, out int len)
        {
            // Truncating before writing keeps bytes from a longer earlier message from trailing
            // this one. The result is the 4-byte id followed by the payload: a CmdPingDesc packs
            // to 8 bytes and len is 8.
            Stream.Stream.Position = 0;
            Stream.Stream.SetLength(0);
            Stream.Writer.Write(desc.AssembleType);
            desc.WriteTo(Stream.Writer);
            len = (int)Stream.Stream.Position;
            return Stream.Stream.ToArray();
        }

        public static CmdDesc Unpack(Byte[] data)
        {
            Stream.Stream.Position = 0;
            Stream.Stream.SetLength(0);
            // The input is copied into the thread stream and read back from position 0.
            Stream.Writer.Write(data);
            Stream.Stream.Position = 0;

            // An array shorter than four bytes makes ReadInt32 throw here, outside the try; an id
            // with no registered type returns null just below.
            Int32 cmdIndex = Stream.Reader.ReadInt32();
            CmdDesc desc = GetDesc(cmdIndex);
            if (desc == null)
            {
                return null;
            }
            try
            {
                desc.ReadFrom(Stream.Reader);
            }
            catch (Exception e)
            {
                // A payload that ReadFrom cannot parse is logged and reported as null rather than
                // thrown to the caller.
                Logger.LogError("Error while reading desc '" + desc.Name() + "'. Message: " + e.Message + Environment.NewLine + "data.Length " + data.Length + " cmdIndex " + cmdIndex);
                desc = null;
            }
            return desc;
        }

        //Для удобства, можно будет анпакать несколько команд из одного потока.
        public static CmdDesc Unpack(Byte[] data, Int32 startIndex, Int32 length, out Int32 readed)
        {
            // length is an end offset into data, not a count after startIndex. Fewer than four
            // bytes between them cannot hold an id, so nothing is read and readed is 0.
            if (length - startIndex < 4)
            {
                readed = 0;
                return null;
            }

            Stream.Stream.Position = 0;
            Stream.Stream.SetLength(0);
            // Bytes 0 to length are copied so that Position can be set straight to startIndex.
            // Example: a 20-byte buffer holding two 8-byte pings at 0 and 8, with startIndex 8 and
            // length 20, gives an id read from bytes 8 to 11.
            Stream.Writer.Write(data, 0, length);
            Stream.Stream.Position = startIndex;
            Int32 cmdIndex = Stream.Reader.ReadInt32();
            CmdDesc desc = GetDesc(cmdIndex);
            if (desc == null)
            {
                // An unknown id still reports its four bytes as consumed, so a caller walking a
                // buffer moves past it.
                readed = sizeof(Int32);
                return null;
            }
            try
            {
                desc.ReadFrom(Stream.Reader);
            }
            catch (Exception e)
            {
                Logger.LogError("Error while reading desc '" + desc.Name() + "'. Message: " + e.Message + Environment.NewLine + "startIndex " + startIndex + " length " + length + " cmdIndex " + cmdIndex);
                desc = null;
            }
            // Bytes consumed from startIndex, id included: 8 for the ping in the example above.
            // After a failed ReadFrom this counts whatever was read before the exception.
            readed = (int)Stream.Stream.Position - startIndex;
            return desc;
        }

        public bool ReturnToPool()
        {
            return CommandController.ReturnDesc(this);
        }

        public virtual void WriteTo(BinaryWriter writer)
        {

        }

        public virtual void ReadFrom(BinaryReader reader)
        {

        }

        /// <summary>
        /// Выполняет дескриптор. 
        /// Также, одновременно вернет данный объект в пул.
        /// По возможности,
        /// использовать как последний метод, обращающийся к дескриптору.
        /// </summary>
        public bool Handle()
        {
            // Every branch below returns the desc to its pool; true means the handler validated
            // and executed it.
            MPLogger.LogCmdReceived(this);

            // Ping commands need no handler here; they are recycled and reported as not executed.
            if (this is CmdPingDesc
                || this is CmdPingAnswerDesc)
            {
                ReturnToPool();
                return false;
            }

            if (Handler == null)
            {
                Logger.LogError("Handler for command '" + GetType().Name + "' not found.");
                ReturnToPool();
                return false;
            }
            if (!Handler.Validate())
            {
                Logger.LogWarning("Command " + this.GetType().Name + " rejected.");
                ReturnToPool();
                return false;
            }
            // Execute runs only after Validate returned true. The desc goes back to the pool right
            // after, so the handler should not hold on to it past Execute.
            Handler.Execute();
            ReturnToPool();
            return true;
        }

        public string Name()
        {
            // Built once and cached. Replace drops every "Cmd" and "Desc", not just the prefix and
            // suffix: CmdPingAnswerDesc with id 3 becomes "[PingAnswer:3]".
            if (m_name == null)
            {
                var name = GetType().Name;
                if (name.StartsWith("Cmd") && name.EndsWith("Desc"))
                {
                    name = name.Replace("Cmd", "");
                    name = name.Replace("Desc", "");
                }
                m_name = "[" + name + ":" + AssembleType + "]";
            }
            return m_name;
        }

        public override string ToString()
        {
            // The builder is reused per instance: it is emptied, and the subclass's
            // ToString(StringBuilder) appends into it.
            m_sb.Remove(0, m_sb.Length);
            return ToString(m_sb).ToString();
        }

        public abstract StringBuilder ToString(StringBuilder sb);
    }
}
