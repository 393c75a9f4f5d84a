using System.Collections.Generic;
using prineTia.Framework;
namespace prineTia.Translator.StreckESR
{
    public enum xParseState
    {
        None,
        Started,
        Receiving
    }

    public class xStreckESRParseState
    {
        public prineTia.Framework.PacketBuffer GetFrame()
        {
            // In the None state everything up to and including the first newline is discarded, so
            // a frame always starts on a line boundary.
            if (parseState == xParseState.None)
            {
                //wait for newline to begin receiving 
                int pos = Buffer.GetPatternPosition(0x0a);

                if (pos < 0)
                    return null;

                Buffer.RemoveRange(0, pos + 1);
                parseState = xParseState.Receiving;
            }


            // The frame ends at a line holding a single "*" between two newlines.
            byte[] terminator_array = new byte[] { 0x0a, 0x2a, 0x0a };
            int term_pos = Buffer.GetPatternPosition(0, terminator_array);
            if (term_pos < 0)
                return null;

            PacketBuffer packet = new PacketBuffer();
            // The frame runs up to and including the terminator; the bytes after it stay in the
            // buffer as the start of the next printout.
            packet.Write(Buffer.GetRangeCopy(0, term_pos + 3));
            Buffer.RemoveRange(0, term_pos + 3);

            return packet;

        }

        public void AppendData(prineTia.Framework.PacketBuffer pb_)
        {
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }

        public xParseState parseState;
        public prineTia.Framework.PacketBuffer Buffer = new PacketBuffer();
        public List<string> lines = new List<string>();
    }
}
