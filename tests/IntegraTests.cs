using System;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>
    /// 006 COBAS INTEGRA: blocks of lines, SOH, the header line with the block code, STX, the
    /// lines, ETX, a sequence line, a checksum line (byte sum modulo 1000), EOT. The host polls
    /// for results (block 09) and for sample tubes (block 60) and downloads orders (block 10).
    /// </summary>
    public class IntegraTests
    {
        private static readonly Guid IntUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.Integra.QuaritoIntegra, prineTia.Translator.Integra";

        public static string Block(string code_, string seq_, bool checksum_, params string[] lines_)
        {
            string text = "\u0001\n14 " + "COBAS_INTEGRA".PadRight(16) + " " + code_ + "\n\u0002\n" + string.Concat(lines_.Select(l => l + "\n")) + "\u0003\n" + seq_ + "\n";
            if (checksum_)
                text += (PacketEncoding.GetBytes(text).Sum(b => b) % 1000).ToString().PadLeft(3) + "\n";
            return text + "\u0004\n";
        }

        /// <summary>
        /// Takes the host's next block and checks it is the block of code_ and lines_ under the
        /// sequence digit it carries (0 and 1 alternate over all blocks sent); returns that digit.
        /// A poll made before the link is up is lost and sent again after the 10 s watchdog.
        /// </summary>
        private static string NextBlock(DevicePlayer dev_, string code_, bool checksum_, params string[] lines_)
        {
            string block = dev_.TakeText("\u0004\n", 25);
            int etx = block.IndexOf("\u0003\n");
            Assert.True(etx > 0, "no block: " + block);
            string seq = block.Substring(etx + 2, 1);
            Assert.Equal(Block(code_, seq, checksum_, lines_), block);
            return seq;
        }

        private static EngineHarness Start(DevicePlayer dev_, int resultPoll_, int tubePoll_, bool checksum_ = false, string more_ = "")
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(IntUid, "integra", Type, dev_.Port, "param.download_type = QueryBased",
                "param.result_timeout = " + resultPoll_, "param.request_timeout = " + tubePoll_, "param.validate_checksum = " + checksum_, more_));
            return h;
        }

        [Fact]
        public void J006_1_ResultsArePolledAndPatientResultsForwarded()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, 1, 3600))
            {
                // result requests always carry a checksum
                string seq = NextBlock(dev, "09", true, "10 01");
                // a line of an unknown code is passed over; the type selector line is read to its end
                dev.Send(Block("04", "1", true, "10 01",
                    "53 " + "SPEC1".PadRight(15) + " 06/15/2026 SRM",
                    "77 NEW LINE",
                    "55   7",
                    "00 " + "5.4".PadRight(13) + " mmol/L" + "    " + "    " + "    " + "    " + " " + new string(' ', 13)));

                var astm = Astm.Of(h.WaitFor<xwmResults>());
                var o = astm.Header.Patients[0].Orders[0];
                // fixed-width fields come as the analyser sends them
                Assert.Equal("SPEC1".PadRight(15), o.f03_SpecimenIds[0]);
                Assert.Equal("  7", o.f05_TestIds[0].c04_TestCode);
                Assert.Equal("  7", o.Results[0].f03_TestIds[0].c04_TestCode);
                Assert.Equal(5.4f.ToString(), o.Results[0].f04_ResulValues[0]);
                Assert.Equal("mmol/L", o.Results[0].f05_Units);
                Assert.Equal("F", o.Results[0].f09_ResultStatus);

                // each result block is answered by the next request, until an idle block
                string seq2 = NextBlock(dev, "09", true, "10 01");
                Assert.NotEqual(seq, seq2);
                dev.Send(Block("00", "0", true));
                Assert.Equal(seq, NextBlock(dev, "09", true, "10 01"));
                // a result block that cannot be read leaves the line idle, and polling goes on
                dev.Send(Block("04", "1", true));
                NextBlock(dev, "09", true, "10 01");
                // so does a block without its header line
                dev.Send("\u0001\n\u0002\n\u0003\n0\n  0\n\u0004\n");
                NextBlock(dev, "09", true, "10 01");
            }
        }

        [Fact]
        public void J006_2_TubesArePolledAndTheirOrdersDownloaded()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, 3600, 1, checksum_: true, more_: "param.sampletype_enabled = true"))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT2\rO|1|SPEC2||^^^7\\^^^12|R||||||||||SRM\rL|1|N\r") };
                h.SendFromDataServer(IntUid, order);

                NextBlock(dev, "60", true, "40 1");
                dev.Send(Block("62", "1", true, "42   1  1 S " + "OTHER".PadRight(15) + " SRM", "42   1  2 S " + "SPEC2".PadRight(15) + " SRM"));
                // the date takes its 10 characters, so the sample type stands where the analyser reads it
                NextBlock(dev, "10", true, "53 " + "SPEC2".PadRight(15) + " 00/00/00   SRM", "54_000_00_A", "55   7", "55  12");
                dev.Send(Block("19", "0", true, "96 00"));

                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.IndFinalSuccess, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);
            }
        }

        [Fact]
        public void J006_2_RefusedTestsAreReported()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, 3600, 1))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT3\rO|1|SPEC3||^^^7\rL|1|N\r") };
                h.SendFromDataServer(IntUid, order);

                // without validate_checksum the host's blocks have no checksum line
                NextBlock(dev, "60", false, "40 1");
                dev.Send(Block("62", "1", true, "42   1  1 S " + "SPEC3".PadRight(15) + " SRM"));
                NextBlock(dev, "10", false, "53_" + "SPEC3".PadRight(15) + "_00/00/00", "54_000_00_A", "55   7");
                dev.Send(Block("19", "0", true, "96 24", "55   7"));

                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.IndFinalWarnError, status.StatusCode);
                Assert.Equal("Test(s) were refrused\n  7", status.Message);
            }
        }

        [Fact]
        public void J006_2_TubeBlockWithoutServiceRequestIsIgnored()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, 3600, 3600))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT4\rO|1|SPEC4||^^^7\rL|1|N\r") };
                h.SendFromDataServer(IntUid, order);
                System.Threading.Thread.Sleep(1000);
                dev.Send(Block("62", "1", true, "42   1  1 S " + "SPEC4".PadRight(15) + " SRM"));
                Assert.DoesNotContain("\u0001", dev.TakeText("never", 3));
            }
        }
    }
}
