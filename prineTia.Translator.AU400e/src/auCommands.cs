/*
 * Lists the two-character AU command codes that frames are matched against, and computes frame
 * checksums as the XOR of a byte range; for example, bytes 0x53, 0x45, 0x03 give 0x15.
 */
using System;

namespace prineTia.Translator.AU400e
{
    public class auCommands
    {
        public static string[] au_commands = new string[] {	"RB"	,"R "	,"RH"	,"Rh",	"RE"	,"DB"	,"D "	,"DH"	,"DR"	,"DA"	,"d "	,"dH"	,"DQ"	,"RB"	,"DE"	};

        public static byte auCheckSum(byte[] data_, int index_, int count_)
        {
            if (index_ < 0 || (index_ + count_) > data_.Length)
                throw new Exception("Invalid Index/Count");
            int cs = 0x00;
            for (int i = index_; i < index_ + count_; ++i)
                cs ^= data_[i];
            return (byte)(cs & 0xff);
        }
    }
}
