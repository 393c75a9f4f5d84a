/*
 * Builds the SE reply frame: STX, "SE", ETX, then a checksum over every byte after STX. The
 * translator sends it when a query or request has nothing to download.
 */
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    public class auSE
    {
        public PacketBuffer serialize()
        {
            PacketBuffer pbAnalyzerMessage = new PacketBuffer();
            pbAnalyzerMessage.Write(eAstmControlChar.STX);
            pbAnalyzerMessage.WriteString("SE");
            pbAnalyzerMessage.Write(eAstmControlChar.ETX);
            try { pbAnalyzerMessage.Write(auCommands.auCheckSum(pbAnalyzerMessage.RawUnsafeBuffer, 1, (pbAnalyzerMessage.Length - 1))); }
            catch { return null; }
            return pbAnalyzerMessage;
        }
    }
}
