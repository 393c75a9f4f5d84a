/*
 * Holds one frame as a frame type paired with its string data.
 */
namespace prineTia.Translator.TosohG8
{
    public class G8Frame
    {
        public eG8FrameType FrameType { get; set; }

        public string Data { get; set; }

        public G8Frame() { }
    }
}
