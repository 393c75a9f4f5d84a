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

                // Null is returned even after syncing; the caller only gets a frame from a later
                // AppendData.
                return null;
            }


            // The frame ends at a line holding a single "*" between two newlines.
            byte[] terminator_array = new byte[] { 0x0a, 0x2a, 0x0a };
            int term_pos = Buffer.GetPatternPosition(0, terminator_array);
            if (term_pos < 0)
                return null;

            PacketBuffer packet = new PacketBuffer();
            // The whole buffer is returned, including any bytes received after the terminator, and
            // the buffer is then emptied.
            packet.Write(Buffer.GetRangeCopy(0, Buffer.Length));

            //clear buffer 
            Buffer.Clear();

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
