using System.IO;

namespace prineTia.Framework
{
    /// <summary>A read-only stream over a copy of a PacketBuffer's bytes (e.g. for XDocument.Load).</summary>
    public class PacketBufferStream : MemoryStream
    {
        public PacketBufferStream(PacketBuffer pb_) : base(pb_.GetRangeCopy(0, pb_.Length), false)
        {
        }
    }
}
