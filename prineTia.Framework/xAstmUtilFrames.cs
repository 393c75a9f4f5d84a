using System;
using System.Globalization;

namespace prineTia.Framework
{
    /// <summary>Hex and checksum helpers of the analysers' own frames.</summary>
    public static partial class xAstmUtil
    {
        /// <summary>The value of one hex digit ('0'-'9', 'A'-'F', 'a'-'f'); -1 for any other char.</summary>
        public static int HexCharToInt(char c_)
        {
            if (c_ >= '0' && c_ <= '9') return c_ - '0';
            if (c_ >= 'A' && c_ <= 'F') return c_ - 'A' + 10;
            if (c_ >= 'a' && c_ <= 'f') return c_ - 'a' + 10;
            return -1;
        }

        /// <summary>A byte as two upper-case hex digits, e.g. 0x6A as "6A".</summary>
        public static string ByteToHexString(byte b_)
        {
            return b_.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>The sum of count_ bytes from start_, modulo 256, as two upper-case hex digits.</summary>
        public static string ChecksumMod256String(byte[] data_, int start_, int count_)
        {
            int sum = 0;
            for (int i = start_; i < start_ + count_; i++)
                sum += data_[i];
            return ByteToHexString((byte)(sum & 0xFF));
        }
    }

    public static class xAstmDateTimeExtensions
    {
        /// <summary>The time as an ASTM timestamp (yyyyMMddHHmmss); empty for DateTime.MinValue.</summary>
        public static string ToAstm(this DateTime dt_)
        {
            return dt_ == DateTime.MinValue ? string.Empty : dt_.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
