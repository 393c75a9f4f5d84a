/*
 * Kermit is a minimal Kermit peer for the Vitros tests. Packet builds a framed packet, Read parses
 * and verifies the next packet the engine sends, Exchange pairs one send with its answer, and
 * SendFile drives a whole file transfer through S, F, D, Z and B packets. VitrosKermitTests then
 * plays the analyser in two directions. It uploads result files built from Sample and Test records
 * and checks the xAstm each sample becomes, and it answers the engine's own packets when a queued
 * order is downloaded. Download outcomes come back as status messages: Success when the transfer
 * ends, Timeout for a refused order or a NAK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>
    /// A Kermit peer on a DevicePlayer: packets SOH, LEN, SEQ, TYPE, DATA, CHECK, CR, with LEN and
    /// SEQ as char(n + 32) and CHECK the type-1 check of LEN..DATA.
    /// </summary>
    internal static class Kermit
    {
        /// <summary>
        /// Sums the character codes, folds bits 6 and 7 of the sum back into the low six bits, and
        /// maps the result into printable range by adding 32.
        /// </summary>
        public static char Check(string s_)
        {
            int total = s_.Sum(c => (int)c);
            // The + binds before the &, so the fold is masked as a whole. For a Y packet with
            // sequence 0 and no data, the body is '#', ' ', 'Y' (35, 32, 89), total 156: 156 &
            // 0xC0 is 128, shifted it is 2, 2 + 156 = 158, & 0x3F gives 30, and the check is char
            // 62.
            return (char)((((total & 0xC0) >> 6) + total & 0x3F) + 32);
        }

        public static byte[] Packet(int seq_, char type_, string data_ = "", bool goodCheck_ = true)
        {
            // LEN counts SEQ, TYPE, the data and CHECK, hence data length plus 3; the sequence
            // number is taken modulo 64 so callers can keep counting past 63.
            string body = (char)(data_.Length + 3 + 32) + ((char)(seq_ % 64 + 32)).ToString() + type_ + data_;
            char check = Check(body);
            // A bad check flips the lowest bit of the good one, so it never matches.
            return PacketEncoding.GetBytes("\u0001" + body + (goodCheck_ ? check : (char)(check ^ 1)) + "\r");
        }

        /// <summary>The next packet the engine sends: (sequence number, type, data); its LEN and CHECK are checked.</summary>
        public static (int Seq, char Type, string Data) Read(DevicePlayer dev_)
        {
            // Text up to the next CR; any bytes before the SOH are skipped.
            string s = dev_.TakeText("\r", 10);
            int soh = s.IndexOf('\u0001');
            Assert.True(soh >= 0 && s.EndsWith("\r"), "no packet: " + s);
            // p runs from LEN through CHECK, without the SOH and the CR.
            string p = s.Substring(soh + 1, s.Length - soh - 2);
            // LEN must equal the number of characters after it.
            Assert.Equal(p.Length - 1, p[0] - 32);
            Assert.Equal(Check(p.Substring(0, p.Length - 1)), p[p.Length - 1]);
            // The sequence number is decoded from its char(n + 32) form; the data is everything
            // between TYPE and CHECK.
            return (p[1] - 32, p[2], p.Substring(3, p.Length - 4));
        }

        /// <summary>Sends one packet and reads the engine's answer, which must carry the same sequence number.</summary>
        public static (int Seq, char Type, string Data) Exchange(DevicePlayer dev_, int seq_, char type_, string data_ = "")
        {
            dev_.Send(Packet(seq_, type_, data_));
            var answer = Read(dev_);
            // The answer must carry the sequence number modulo 64, matching what Packet put on the
            // wire.
            Assert.Equal(seq_ % 64, answer.Seq);
            return answer;
        }

        /// <summary>Sends a result file (S, F, D packets of at most size_ characters, Z, B), each answered by Y.</summary>
        public static void SendFile(DevicePlayer dev_, string data_, int size_ = 80)
        {
            int seq = 0;
            // The S packet's parameter string must be answered by a Y carrying the same string.
            Assert.Equal(('Y', "~% @-#"), Pair(Exchange(dev_, seq++, 'S', "~% @-#")));
            Assert.Equal('Y', Exchange(dev_, seq++, 'F', "RESULTS.DAT").Type);
            for (int i = 0; i < data_.Length; i += size_)
                Assert.Equal('Y', Exchange(dev_, seq++, 'D', data_.Substring(i, Math.Min(size_, data_.Length - i))).Type);
            Assert.Equal('Y', Exchange(dev_, seq++, 'Z').Type);
            // seq is not advanced after B, the last packet.
            Assert.Equal('Y', Exchange(dev_, seq, 'B').Type);
        }

        private static (char, string) Pair((int Seq, char Type, string Data) p_) => (p_.Type, p_.Data);
    }

    /// <summary>084 Vitros over Kermit: result files to the DS as xAstm, orders downloaded as Kermit files.</summary>
    public class VitrosKermitTests
    {
        private static readonly Guid VitrosUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.VitrosKermit.QuaritoVitrosKermit, prineTia.Translator.VitrosKermit";

        private static EngineHarness Start(DevicePlayer dev_, params string[] params_)
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(VitrosUid, "vitros", Type, dev_.Port, params_));
            return h;
        }

        /// <summary>
        /// One sample record: time, date (MMDD), tray, sample id, fluid, stat, cup, mode, dilution,
        /// the tests, '|', the patient name, ']'.
        /// </summary>
        private static string Sample(string id_, params string[] tests_)
        {
            return "143005" + "0315" + "TRAY01".PadRight(15) + id_.PadRight(15) + "1" + " " + "5" + "R" + "1.000" +
                   string.Concat(tests_) + "|" + "DOE".PadRight(15) + "JOHN".PadRight(9) + "Q" + "]";
        }

        /// <summary>A test: id, 9-character result, units code, abnormal flag, error flag, error codes, '}'.</summary>
        private static string Test(string id_, string value_, char flag_, string codes_ = "") => id_ + value_.PadLeft(9) + "1" + " " + flag_ + codes_ + "}";

        private static EngineHarness StartWithOrderQueued(DevicePlayer dev_, out xwmOrder order_)
        {
            var h = Start(dev_, "param.download_type = Auto");
            // Builds an O record whose field 4 holds three tests, A, # and C, separated by the
            // repeat delimiter; the nine empty fields put SRM in field 15.
            string o = string.Join("|", new[] { "O", "1", "SPEC84", "", "^^^A\\^^^#\\^^^C", "R" }.Concat(Enumerable.Repeat("", 9))) + "|SRM";
            order_ = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT1|||DOE^JOHN^Q\r" + o + "\rL|1|N\r") };
            // With download type Auto, the engine starts the Kermit transfer itself once the order
            // arrives; the download tests read packets without sending anything first.
            h.SendFromDataServer(VitrosUid, order_);
            return h;
        }

        [Fact]
        public void J084_1_ResultFileIsAckedAndEachSampleForwardedAsAstm()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                // Two samples in one file; the second test of S84A has the id ## and a set of
                // error codes.
                string data = Sample("S84A", Test("A", "123.4", '0'), Test("##", "5.6", '3', "ARNC"), Test("C", "140", '1')) +
                              Sample("S84B", Test("A", "99.0", '0'));
                Kermit.SendFile(dev, data);

                // Each sample arrives as its own results message, and this is the first.
                var first = h.WaitFor<xwmResults>();
                Assert.Equal(VitrosUid, first.SourceDeviceUid);
                Assert.Equal(kvKey.AstmObject, first.BlobType);
                // The error codes of the ## test show up in the blob as a comment record.
                Assert.Contains("C|1|I|^Adjusted Results\nNot Calibrated|I\r", PacketEncoding.GetString(first.BinaryBlob));
                var orders = Astm.Of(first).Header.Patients[0].Orders;
                // The test id ## is reported as #.
                Assert.Equal(new[] { "A", "#", "C" }, orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.All(orders, o => Assert.Equal("S84A", o.f03_SpecimenIds[0]));
                // The record holds only month and day, so the year is taken from the current date.
                Assert.Equal(new DateTime(DateTime.Now.Year, 3, 15, 14, 30, 5), orders[0].f23_ResultsReportTimestamp);
                Assert.Equal(new[] { "123.4", "5.6", "140" }, orders.Select(o => o.Results[0].f04_ResulValues[0]));
                // Flag characters 0, 3 and 1 come out as abnormal flags N, A and H; the test with
                // error codes gets result status W.
                Assert.Equal(new[] { "N", "A", "H" }, orders.Select(o => o.Results[0].f07_ResultAbnormal[0]));
                Assert.Equal("W", orders[1].Results[0].f09_ResultStatus);

                var second = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders;
                Assert.Equal("S84B", second.Single().f03_SpecimenIds[0]);
                Assert.Equal("99.0", second.Single().Results[0].f04_ResulValues[0]);
            }
        }

        [Fact]
        public void J084_1_SequenceNumbersRunModulo64()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                // A sample with six tests is 160 characters: 49 before the tests, 14 per test, 1
                // for the bar and 26 for the name. At 2 characters a packet that is 80 D packets,
                // plus S, F, Z and B, 84 packets numbered past 63.
                string data = Sample("S84LONG", Enumerable.Range(0, 6).Select(i => Test("A", i + ".5", '0')).ToArray());
                // 2 characters a packet: more than 64 packets, so the numbers wrap to 0
                Assert.True(data.Length / 2 + 4 > 64);
                Kermit.SendFile(dev, data, 2);
                var orders = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders;
                Assert.Equal(6, orders.Count);
                Assert.Equal("5.5", orders[5].Results[0].f04_ResulValues[0]);
            }
        }

        [Fact]
        public void J084_1_PacketWithBadCheckIsNakedWhenChecksAreOn()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "param.validate_checksum = Yes"))
            {
                Assert.Equal('Y', Kermit.Exchange(dev, 0, 'S', "~% @-#").Type);
                // A bad check on the F packet: with checks on, it must be NAKed with the same
                // sequence number.
                dev.Send(Kermit.Packet(1, 'F', "RESULTS.DAT", goodCheck_: false));
                var nak = Kermit.Read(dev);
                Assert.Equal(('N', 1), (nak.Type, nak.Seq));
                // the resent packet's Y, and those after it, carry their packets' numbers
                Assert.Equal('Y', Kermit.Exchange(dev, 1, 'F', "RESULTS.DAT").Type);
                Assert.Equal('Y', Kermit.Exchange(dev, 2, 'Z').Type);
            }
        }

        [Fact]
        public void J084_2_OrderOfOver30TestsIsNotSentAndReportedAsAFailure()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "param.download_type = Auto"))
            {
                // Thirty-one tests, one over the limit named in the status message.
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT1\rO|1|SPEC85||" + string.Join("\\", Enumerable.Repeat("^^^A", 31)) + "\rL|1|N\r") };
                h.SendFromDataServer(VitrosUid, order);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                // The refusal is reported with the Timeout code, as is the NAK in the last test.
                Assert.Equal(kvStatusCode.Timeout, status.StatusCode);
                Assert.Equal("Number of tests to download exceeds maximum of 30", status.Message);
                // Nothing starting with SOH, and so no Kermit packet, may reach the device.
                Assert.DoesNotContain("\u0001", dev.TakeText("never", 2));
            }
        }

        [Fact]
        public void J084_2_QueuedOrderIsDownloadedAsKermitFileAndReported()
        {
            using (var dev = new DevicePlayer())
            using (var h = StartWithOrderQueued(dev, out var order))
            {
                var packets = new List<(int Seq, char Type, string Data)>();
                for (int i = 0; i < 5; i++)
                {
                    var p = Kermit.Read(dev);
                    packets.Add(p);
                    // Every packet is answered by a Y with its own sequence number; the Y to the S
                    // packet repeats the parameter string.
                    dev.Send(Kermit.Packet(p.Seq, 'Y', p.Type == 'S' ? "~% @-#" : ""));
                }
                Assert.Equal(new[] { 0, 1, 2, 3, 4 }, packets.Select(p => p.Seq));
                Assert.Equal("SFDZB", new string(packets.Select(p => p.Type).ToArray()));
                Assert.Equal("~% @-#", packets[0].Data);
                // The file name is S followed by four lowercase letters or digits.
                Assert.Matches("^S[a-z0-9]{4}$", packets[1].Data);
                // The D data holds the padded specimen id, the tests with # written back as ##,
                // and the patient name in fixed widths.
                Assert.Equal("SPEC84".PadRight(15) + "10 1.000" + "A##C" + "|" + "DOE".PadRight(15) + "JOHN".PadRight(9) + "Q" + "]", packets[2].Data);

                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
                Assert.Equal("Download to Vitros complete", status.Message);
            }
        }

        [Fact]
        public void J084_2_NakFromTheVitrosEndsTheDownloadWithAFailure()
        {
            using (var dev = new DevicePlayer())
            using (var h = StartWithOrderQueued(dev, out var order))
            {
                var s = Kermit.Read(dev);
                dev.Send(Kermit.Packet(s.Seq, 'Y', "~% @-#"));
                var f = Kermit.Read(dev);
                // A NAK to the F packet ends the download; the status message names the packet
                // type F and the packet's data.
                dev.Send(Kermit.Packet(f.Seq, 'N'));

                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Timeout, status.StatusCode);
                Assert.Equal("Vitros Nak'ed Message F" + f.Data, status.Message);
            }
        }
    }
}
