using System;
using System.Text;

namespace prineTia.Framework
{
    /// <summary>The one text encoding of packets: ISO-8859-1, so every byte maps to one char and back.</summary>
    public static class PacketEncoding
    {
        public static readonly Encoding StringEncoding = Encoding.GetEncoding(28591);
        public static byte[] GetBytes(string s_) => StringEncoding.GetBytes(s_ ?? string.Empty);
        public static string GetString(byte[] data_) => StringEncoding.GetString(data_);
        public static string GetString(byte[] data_, int index_, int count_) => StringEncoding.GetString(data_, index_, count_);
    }

    /// <summary>
    /// A growable byte buffer. Writes append at the end; reads and peeks take from the front, and a
    /// read removes what it takes. Numbers are little-endian; strings and blobs "WithLen" carry a
    /// 32-bit length before their bytes.
    /// </summary>
    public class PacketBuffer
    {
        private byte[] m_buf;
        private int m_start;
        private int m_len;

        public PacketBuffer()
        {
            m_buf = new byte[64];
        }

        public PacketBuffer(byte[] data_, bool takeOwnership_ = false)
        {
            data_ = data_ ?? new byte[0];
            m_buf = takeOwnership_ ? data_ : (byte[])data_.Clone();
            m_len = data_.Length;
        }

        /// <summary>A buffer over data_; multicastBuffer_ false makes it a copy of its own.</summary>
        public PacketBuffer(byte[] data_, bool multicastBuffer_, int unused_ = 0) : this(data_, takeOwnership_: multicastBuffer_)
        {
        }

        public PacketBuffer(PacketBuffer other_) : this(other_.GetRangeCopy(0, other_.Length), true)
        {
        }

        public int Length => m_len;

        /// <summary>True when every byte has been read.</summary>
        public bool AtEndOfStream => m_len == 0;

        /// <summary>The bytes held, as one array of exactly Length bytes.</summary>
        public byte[] RawUnsafeBuffer
        {
            get
            {
                if (m_start != 0 || m_buf.Length != m_len)
                {
                    m_buf = GetRangeCopy(0, m_len);
                    m_start = 0;
                }
                return m_buf;
            }
        }

        public byte this[int index_]
        {
            get { return m_buf[m_start + index_]; }
            set { m_buf[m_start + index_] = value; }
        }

        public void Clear()
        {
            m_start = 0;
            m_len = 0;
        }

        private void Ensure(int extra_)
        {
            if (m_start + m_len + extra_ <= m_buf.Length)
                return;
            var nb = new byte[Math.Max(m_buf.Length * 2, m_len + extra_ + 64)];
            Buffer.BlockCopy(m_buf, m_start, nb, 0, m_len);
            m_buf = nb;
            m_start = 0;
        }

        #region Write
        public void Write(byte[] data_, int length_)
        {
            Ensure(length_);
            Buffer.BlockCopy(data_, 0, m_buf, m_start + m_len, length_);
            m_len += length_;
        }

        public void Write(byte[] data_) => Write(data_, data_.Length);

        /// <summary>Appends count_ bytes of data_ from start_.</summary>
        public void Write(byte[] data_, int start_, int count_)
        {
            Ensure(count_);
            Buffer.BlockCopy(data_, start_, m_buf, m_start + m_len, count_);
            m_len += count_;
        }
        public void Write(byte b_) => Write(new[] { b_ }, 1);
        public void Write(char c_) => Write((byte)c_);
        public void Write(eAstmControlChar c_) => Write((byte)c_);
        public void Write(PacketBuffer pb_, int start_, int count_) => Write(pb_.GetRangeCopy(start_, count_));
        public void Write(PacketBuffer pb_) => Write(pb_.GetRangeCopy(0, pb_.Length));
        public void Write(Guid g_) => Write(g_.ToByteArray());
        public void Write(int v_) => Write(BitConverter.GetBytes(v_));
        public void Write(long v_) => Write(BitConverter.GetBytes(v_));
        public void Write(bool v_) => Write((byte)(v_ ? 1 : 0));
        public void Write(DateTime v_) => Write(v_.ToBinary());
        public void WriteString(string s_) => Write(PacketEncoding.GetBytes(s_));

        public void WriteStringWithLen(string s_)
        {
            WriteBlobWithLen(PacketEncoding.GetBytes(s_));
        }

        public void WriteBlobWithLen(PacketBuffer pb_) => WriteBlobWithLen(pb_.GetRangeCopy(0, pb_.Length));

        public void WriteBlobWithLen(byte[] data_)
        {
            data_ = data_ ?? new byte[0];
            Write(data_.Length);
            Write(data_);
        }
        #endregion Write

        #region Read
        public byte PeekByte() => this[0];

        public byte[] PeekBytes(int count_) => GetRangeCopy(0, count_);

        public byte[] ReadBytes(int count_)
        {
            var r = GetRangeCopy(0, count_);
            RemoveRange(0, count_);
            return r;
        }

        public byte ReadByte() => ReadBytes(1)[0];
        public char ReadChar() => (char)ReadByte();
        public int ReadInt32() => BitConverter.ToInt32(ReadBytes(4), 0);
        public long ReadInt64() => BitConverter.ToInt64(ReadBytes(8), 0);
        public bool ReadBool() => ReadByte() != 0;
        public DateTime ReadDateTime() => DateTime.FromBinary(ReadInt64());
        public Guid ReadGuid() => new Guid(ReadBytes(16));
        public string ReadStringWithLen() => PacketEncoding.GetString(ReadBytes(ReadInt32()));
        public string ReadStringWithLen(int length_) => PacketEncoding.GetString(ReadBytes(length_));
        public byte[] ReadBlobWithLen() => ReadBytes(ReadInt32());
        #endregion Read

        public byte[] GetRangeCopy(int start_, int count_)
        {
            if (start_ < 0 || count_ < 0 || start_ + count_ > m_len)
                throw new ArgumentOutOfRangeException(nameof(count_));
            var r = new byte[count_];
            Buffer.BlockCopy(m_buf, m_start + start_, r, 0, count_);
            return r;
        }

        public string GetRangeCopyAsString(int start_, int count_) => PacketEncoding.GetString(GetRangeCopy(start_, count_));

        /// <summary>The bytes from start_ up to and including end_.</summary>
        public byte[] GetRangeCopyUpto(int start_, int end_) => GetRangeCopy(start_, end_ - start_ + 1);

        public void RemoveRange(int start_, int count_)
        {
            if (start_ < 0 || count_ < 0 || start_ + count_ > m_len)
                throw new ArgumentOutOfRangeException(nameof(count_));
            if (start_ == 0)
                m_start += count_;
            else
                Buffer.BlockCopy(m_buf, m_start + start_ + count_, m_buf, m_start + start_, m_len - start_ - count_);
            m_len -= count_;
        }

        /// <summary>Index of the first place at or after start_ where pattern_ stands, or -1.</summary>
        public int GetPatternPosition(int start_, params byte[] pattern_)
        {
            for (int i = Math.Max(start_, 0); i + pattern_.Length <= m_len; i++)
            {
                int j = 0;
                while (j < pattern_.Length && m_buf[m_start + i + j] == pattern_[j])
                    j++;
                if (j == pattern_.Length)
                    return i;
            }
            return -1;
        }

        public int GetPatternPosition(byte pattern_) => GetPatternPosition(0, pattern_);
        /// <summary>A lone number is the byte to find, not a start.</summary>
        public int GetPatternPosition(int pattern_) => GetPatternPosition(0, (byte)pattern_);

        public int GetPatternPosition(int start_, string pattern_, Encoding encoding_) => GetPatternPosition(start_, encoding_.GetBytes(pattern_));
        public int GetPatternPosition(int start_, string pattern_) => GetPatternPosition(start_, pattern_, PacketEncoding.StringEncoding);
        public int GetPatternPosition(string pattern_, Encoding encoding_) => GetPatternPosition(0, pattern_, encoding_);

        public override string ToString() => GetRangeCopyAsString(0, m_len);

        /// <summary>Lets go of the array (after RawUnsafeBuffer handed it on): the buffer is empty after.</summary>
        public void DetachFromBuffer()
        {
            m_buf = new byte[64];
            m_start = 0;
            m_len = 0;
        }
        /// <summary>What callers lock on when several threads fill or drain one buffer.</summary>
        public object SyncRoot { get; } = new object();

        /// <summary>The sum of count_ bytes from start_, modulo 256.</summary>
        public byte CalculateChecksum(int start_, int count_)
        {
            int sum = 0;
            foreach (byte b in GetRangeCopy(start_, count_))
                sum += b;
            return (byte)(sum & 0xFF);
        }
    }
}
