/*
 * Bundles one MemoryStream with a BinaryWriter and a BinaryReader over it, so callers can reuse
 * the same buffer and helpers instead of creating new ones each time. Writer and reader share the
 * stream's single Position, so after writing a caller must rewind before reading. Dispose closes
 * reader, writer and stream and sets them to null, so a second call, such as the one from the
 * finalizer, does nothing, and afterwards the properties return null.
 */
using System.IO;

namespace SM_NetworkCore
{
    /// <summary>
    /// MS need a lot of time for alloc 
    /// we alloc only one MemoryStream for one thread
    /// </summary>
    public class StaticThreadMemoryStream: System.IDisposable
    {
        private MemoryStream m_stream;
        private BinaryWriter m_binaryWriter;
        private BinaryReader m_binaryReader;

        public StaticThreadMemoryStream()
        {
            m_stream = new MemoryStream();
            m_binaryWriter  = new BinaryWriter(m_stream);
            m_binaryReader  = new BinaryReader(m_stream);
        }

        ~StaticThreadMemoryStream()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_binaryReader != null)
            {
                m_binaryReader.Close();
                m_binaryReader = null;
            }

            if (m_binaryWriter != null)
            {
                m_binaryWriter.Close();
                m_binaryWriter = null;
            }

            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        public MemoryStream Stream
        {
            get
            {
                return m_stream;
            }
        }

        public BinaryWriter Writer
        {
            get
            {
                return m_binaryWriter;
            }
        }

        public BinaryReader Reader
        {
            get
            {
                return m_binaryReader;
            }
        }
    }
}
