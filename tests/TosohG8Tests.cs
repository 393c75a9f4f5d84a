/*
 * Plays a Tosoh G8 from a DevicePlayer against the engine's translator, with Frame building each
 * STX text ETX checksum frame the device sends. Result frames must be ACKed (0x06) and, after EOT
 * (0x04), arrive at the data server as ASTM. A frame with a wrong checksum must be NAKed (0x15)
 * without losing the frames before it. In QueryBased mode, an order queued from the data server
 * answers a specimen query frame; in UploadOnly mode it is refused with an Error status.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>002 Tosoh G8: STX text ETX BCC frames, ACK/NAK, EOT; results to the DS, orders on query.</summary>
    public class TosohG8Tests
    {
        private static readonly Guid G8Uid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.TosohG8.QuaritoTosohG8, prineTia.Translator.TosohG8";

        /// <summary>STX text ETX and the two's complement of the byte sum of STX..ETX.</summary>
        public static byte[] Frame(string text_, bool goodChecksum_ = true)
        {
            var bytes = new byte[] { 2 }.Concat(PacketEncoding.GetBytes(text_)).Concat(new byte[] { 3 }).ToList();
            // The % binds before the subtraction, so this is 256 minus the sum modulo 256. For
            // Frame("A") the bytes 2, 65 and 3 sum to 70 and the checksum is 186; a sum that is a
            // multiple of 256 gives 256, which the mask turns into 0.
            byte sum = (byte)((256 - bytes.Sum(b => b) % 256) & 0xFF);
            // The bad checksum is one more than the good one, with the byte cast wrapping 255 to
            // 0, so it never matches.
            bytes.Add(goodChecksum_ ? sum : (byte)(sum + 1));
            return bytes.ToArray();
        }

        private static EngineHarness Start(DevicePlayer g8_, string downloadType_)
        {
            var h = new EngineHarness();
            // The download type decides whether queued orders are answered on query or refused.
            h.Start(EngineHarness.Module(G8Uid, "g8", Type, g8_.Port, "param.download_type = " + downloadType_));
            return h;
        }

        [Fact]
        public void J002_1_ResultFrameIsAckedAndForwardedAsAstm_AlsoAfterAShortFrame()
        {
            using (var g8 = new DevicePlayer())
            using (var h = Start(g8, "QueryBased"))
            {
                g8.Send(Frame("00SPEC0000-----" + new string('1', 20))); // too short to read: the message after it still goes on
                // Only an ACK may come back for the short frame before the EOT.
                Assert.Equal(new byte[] { 6 }, g8.TakeUntil(6));
                g8.Send(new byte[] { 4 });
                // mode 0 (STD), flag, 8-character specimen id, 5 unused columns, ten 5-character values
                string values = string.Concat(Enumerable.Range(1, 10).Select(i => (i + 0.5).ToString("0.0").PadLeft(5)));
                // The values run from "  1.5" to " 10.5", each padded left to five characters,
                // fifty characters in all.
                g8.Send(Frame("00SPEC0001-----" + values));
                Assert.Equal(new byte[] { 6 }, g8.WaitForBytes(1));
                g8.Send(new byte[] { 4 });

                var results = h.WaitFor<xwmResults>();
                Assert.Equal(G8Uid, results.SourceDeviceUid);
                var astm = new xAstmStorage();
                Assert.True(astm.Deserialize(new PacketBuffer(results.BinaryBlob)));
                var order = astm.Header.Patients[0].Orders[0];
                Assert.Equal("SPEC0001", order.f03_SpecimenIds[0]);
                // The ten values map in column order onto ten fixed test ids; the first and last
                // values are checked after trimming the padding.
                Assert.Equal(new[] { "FP%", "A1a%", "A1b%", "F%", "LA1c%", "SA1c", "A0%", "R1", "IFCC2", "IFCC3" }, order.Results.Select(r => r.f03_TestIds[0].c01_TestId));
                Assert.Equal("1.5", order.Results[0].f04_ResulValues[0].Trim());
                Assert.Equal("10.5", order.Results[9].f04_ResulValues[0].Trim());
            }
        }

        [Fact]
        public void J002_1_FrameWithBadChecksumIsNakedAndItsResendKeepsTheFramesBefore()
        {
            using (var g8 = new DevicePlayer())
            using (var h = Start(g8, "QueryBased"))
            {
                // Fifty characters fill the ten 5-character value columns.
                string values = new string('1', 50);
                g8.Send(Frame("00SPEC0004-----" + values));
                Assert.Equal(new byte[] { 6 }, g8.TakeUntil(6));
                g8.Send(Frame("00SPEC0005-----" + values, goodChecksum_: false));
                Assert.Equal(new byte[] { 0x15 }, g8.TakeUntil(0x15));
                g8.Send(Frame("00SPEC0005-----" + values));
                Assert.Equal(new byte[] { 6 }, g8.TakeUntil(6));
                g8.Send(new byte[] { 4 });
                var astm = Astm.Of(h.WaitFor<xwmResults>());
                // Both specimens arrive in one results message as two patients, so neither the
                // NAKed frame nor its resend dropped SPEC0004.
                Assert.Equal(new[] { "SPEC0004", "SPEC0005" }, astm.Header.Patients.Select(p => p.Orders[0].f03_SpecimenIds[0]));
            }
        }

        [Fact]
        public void J002_2_QueuedOrderAnswersTheSpecimenQuery()
        {
            using (var g8 = new DevicePlayer())
            using (var h = Start(g8, "QueryBased"))
            {
                h.SendFromDataServer(G8Uid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&|||LIS\rP|1||PAT1\rO|1|SPEC0002||^^^G8|R\rL|1|N\r") });
                // Lets the engine queue the order before the device asks for it.
                Thread.Sleep(1000);
                // A query frame: G, a comma and the specimen id.
                g8.Send(Frame("G,SPEC0002"));
                Assert.Equal(new byte[] { 6 }, g8.WaitForBytes(1));
                g8.Send(new byte[] { 4 });
                string answer = g8.TakeText("\u0003", 10);
                // The answer must be a whole frame as Frame would build it, checksum included,
                // with the specimen id and the fields after it padded to fixed widths.
                Assert.Equal(PacketEncoding.GetString(Frame("A,SPEC0002            ,0001  ,01      ,        ")), answer.Substring(1));
                // the ACK of the answer is met by EOT
                g8.Send(new byte[] { 6 });
                Assert.Equal(new byte[] { 4 }, g8.TakeUntil(4));
            }
        }

        [Fact]
        public void J002_2_OrderIsRefusedWhenUploadOnly()
        {
            using (var g8 = new DevicePlayer())
            using (var h = Start(g8, "UploadOnly"))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rO|1|SPEC0003\rL|1|N\r") };
                h.SendFromDataServer(G8Uid, order);
                // In UploadOnly mode the order is answered with an Error status referring to its
                // MessageUid.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Error, status.StatusCode);
                Assert.Equal("Instrument set to Upload Only", status.Message);
            }
        }
    }
}
