using System.IO;

namespace PelleRa.MMF
{
    public enum MapAccess : uint
    {
        FileMapAllAccess = 0xF001F
    }

    /// <summary>
    /// The parent's named shared memory, opened by name.
    /// </summary>
    public class MemoryMappedFile
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile m_map;

        public void Open(string name)
        {
            m_map = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name);
        }

        // FileMapAllAccess is the only access the helper asks for: read and write
        public MapViewStream MapView(MapAccess access, long offset, uint size)
        {
            return new MapViewStream(m_map.CreateViewStream(offset, size), m_map.CreateViewAccessor(offset, size));
        }
    }

    /// <summary>
    /// A view of the shared memory as a stream, with 32-bit reads and writes at fixed offsets.
    /// </summary>
    public class MapViewStream : Stream
    {
        private readonly Stream m_stream;
        private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor m_accessor;

        public MapViewStream()
        {
            m_stream = Stream.Null;
        }

        public MapViewStream(Stream stream, System.IO.MemoryMappedFiles.MemoryMappedViewAccessor accessor)
        {
            m_stream = stream;
            m_accessor = accessor;
        }

        public uint ReadUInt32At(int offset)
        {
            return m_accessor.ReadUInt32(offset);
        }

        public void WriteUInt32At(int offset, uint value)
        {
            m_accessor.Write(offset, value);
        }

        public override bool CanRead { get { return m_stream.CanRead; } }
        public override bool CanSeek { get { return m_stream.CanSeek; } }
        public override bool CanWrite { get { return m_stream.CanWrite; } }
        public override long Length { get { return m_stream.Length; } }
        public override long Position { get { return m_stream.Position; } set { m_stream.Position = value; } }

        public override void Flush()
        {
            m_stream.Flush();
            if (m_accessor != null)
                m_accessor.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return m_stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            m_stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_stream.Write(buffer, offset, count);
        }
    }
}
