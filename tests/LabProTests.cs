/*
 * Drives a translator from the device side in end-to-end tests. A DevicePlayer stands in for the
 * instrument, and an EngineHarness hosts the module bound to the player's port. LabProDevice
 * builds checksummed frames and plays the ENQ/frame/EOT handshake, asserting each reply. The tests
 * check that a report comes out as one blob of records joined by CR, and that split or corrupted
 * frames and reports with unknown records are handled. They also check that xMicroStorage nests
 * records under their parents, and that a second module type on the same link writes the report to
 * its log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>A LabPro instrument played on a DevicePlayer: ENQ, one frame per record, EOT, each answered by ACK.</summary>
    internal static class LabProDevice
    {
        /// <summary>
        /// Ten CR-terminated records: a header, a patient, a specimen, two results with their M
        /// lines, and a comment after the second M. Play sends this text, and the forwarded blob
        /// must equal it byte for byte.
        /// </summary>
        public const string Report = "H|\\^&|||LabPro|||||||P|1\rP|1|PAT068|DOE^JANE\rB|1|SPEC068|URINE\rR|1|ECOLI|Escherichia coli\r" +
                                     "M|1|AMP|>16|R\rM|2|GM|<=1|S\rC|1|Isolate confirmed\rR|2|KPNE|Klebsiella pneumoniae\rM|1|AMP|>16|R\rL|1|N\r";

        /// <summary>STX, the record and its CR, ETX, and the byte sum of record..ETX as two hex digits.</summary>
        public static byte[] Frame(string record_)
        {
            // The checksummed part is the record plus CR and ETX. STX is left out of the sum and
            // put in front afterwards.
            var body = PacketEncoding.GetBytes(record_ + "\r\u0003");
            // For "L|1|N", the body bytes 76+124+49+124+78+13+3 sum to 467, and 467 % 256 = 211,
            // so the frame ends with the ASCII digits "D3". X2 always gives two uppercase digits.
            return new byte[] { 2 }.Concat(body).Concat(PacketEncoding.GetBytes((body.Sum(b => b) % 256).ToString("X2"))).ToArray();
        }

        /// <summary>ENQ, then a frame with a byte changed on the way, which must be NAKed.</summary>
        public static void SendCorrupted(DevicePlayer dev_)
        {
            dev_.Send(new byte[] { 5 });
            Assert.Equal("\u0006", dev_.TakeText("\u0006", 10));
            var frame = Frame("H|\\^&|||LabPro");
            // Index 0 is STX, 1 is 'H' and 2 is '|', so index 3 replaces the backslash and the
            // trailing checksum no longer matches the body.
            frame[3] = (byte)'X';
            dev_.Send(frame);
            Assert.Equal("\u0015", dev_.TakeText("\u0015", 10));
        }

        /// <summary>ENQ, a frame per record and EOT; each of ENQ and the frames must be ACKed.</summary>
        public static void Play(DevicePlayer dev_, string report_)
        {
            dev_.Send(new byte[] { 5 });
            Assert.Equal("\u0006", dev_.TakeText("\u0006", 10));
            // Splitting drops the empty entry after the last CR, and Frame puts each CR back, so
            // the engine sees the report unchanged.
            foreach (var record in report_.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                dev_.Send(Frame(record));
                Assert.Equal("\u0006", dev_.TakeText("\u0006", 10));
            }
            // EOT gets no reply, so nothing is awaited after it.
            dev_.Send(new byte[] { 4 });
        }
    }

    /// <summary>068 LabPro: microbiology reports over ENQ/frames/EOT, forwarded as LabPro blobs.</summary>
    public class LabProTests
    {
        /// <summary>
        /// One random uid per run, shared by every test of the class and checked as the source of
        /// forwarded results.
        /// </summary>
        private static readonly Guid LabProUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.LabPro.QuaritoLabPro, prineTia.Translator.LabPro";

        private static EngineHarness Start(DevicePlayer dev_)
        {
            var h = new EngineHarness();
            // Each test gets its own harness and device port; the module string names the uid,
            // module name, type and port, and sets ack_delay to zero.
            h.Start(EngineHarness.Module(LabProUid, "labpro", Type, dev_.Port, "param.ack_delay = 0"));
            return h;
        }

        [Fact]
        public void J068_1_ReportIsAckedAndForwardedAsLabProBlob()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                LabProDevice.Play(dev, LabProDevice.Report);
                var results = h.WaitFor<xwmResults>();
                Assert.Equal(LabProUid, results.SourceDeviceUid);
                Assert.Equal(kvKey.BlobTypeLabPro, results.BlobType);
                Assert.Equal(LabProDevice.Report, PacketEncoding.GetString(results.BinaryBlob));
            }
        }

        [Fact]
        public void J068_1_FrameSplitOverTwoReadsIsJoined()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                dev.Send(new byte[] { 5 });
                dev.TakeText("\u0006", 10);
                var frame = LabProDevice.Frame("H|\\^&|||LabPro");
                // The first six bytes are STX and "H|\^&". They are sent apart from the rest with
                // a 300 ms pause, so the engine sees two reads and must join them before checking
                // the sum.
                dev.Send(frame.Take(6).ToArray());
                Thread.Sleep(300);
                dev.Send(frame.Skip(6).ToArray());
                Assert.Equal("\u0006", dev.TakeText("\u0006", 10));
                dev.Send(LabProDevice.Frame("L|1|N"));
                dev.TakeText("\u0006", 10);
                dev.Send(new byte[] { 4 });
                // The blob holds only the two records, each ended by CR.
                Assert.Equal("H|\\^&|||LabPro\rL|1|N\r", PacketEncoding.GetString(h.WaitFor<xwmResults>().BinaryBlob));
            }
        }

        [Fact]
        public void J068_1_ACorruptedFrameIsNakedAndTakenWhenSentAgain()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                // SendCorrupted has already got the NAK. The same header is then sent intact and
                // must be accepted, and the blob must hold it once, so nothing of the corrupted
                // frame is kept.
                LabProDevice.SendCorrupted(dev);
                foreach (var record in new[] { "H|\\^&|||LabPro", "L|1|N" })
                {
                    dev.Send(LabProDevice.Frame(record));
                    Assert.Equal("\u0006", dev.TakeText("\u0006", 10));
                }
                dev.Send(new byte[] { 4 });
                Assert.Equal("H|\\^&|||LabPro\rL|1|N\r", PacketEncoding.GetString(h.WaitFor<xwmResults>().BinaryBlob));
            }
        }

        [Fact]
        public void J068_1_ReportWithUnknownRecordIsDroppedAndTheNextGoesThrough()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                // Every frame of a report with an unknown record type is still ACKed, but that
                // report must not be forwarded. The only blob expected is therefore the second
                // report's.
                LabProDevice.Play(dev, "H|\\^&\rX|1|what\rL|1|N\r");
                LabProDevice.Play(dev, "H|\\^&|||second\rL|1|N\r");
                Assert.Equal("H|\\^&|||second\rL|1|N\r", PacketEncoding.GetString(h.WaitFor<xwmResults>().BinaryBlob));
            }
        }

        [Fact]
        public void MicroStorageNestsRecordsAndRefusesOrphans()
        {
            var report = new xMicroStorage();
            Assert.True(report.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(LabProDevice.Report))));
            // The header's first child is the P record, and its first child is the B record. Field
            // counts the record type as field 1, so "B|1|SPEC068" gives SPEC068 at field 3.
            var specimen = report.Header.Records[0].Records[0];
            Assert.Equal("SPEC068", specimen.Field(3));
            Assert.Equal(new[] { "ECOLI", "KPNE" }, specimen.Records.Select(r => r.Field(3)));
            // The first R has only M children, which shows the C record sits under the second M
            // rather than under the R.
            Assert.Equal(new[] { 'M', 'M' }, specimen.Records[0].Records.Select(r => r.RecordType));
            // a comment belongs to the record before it
            Assert.Equal("Isolate confirmed", specimen.Records[0].Records[1].Records.Single().Field(3));

            var orphan = new xMicroStorage();
            // An M directly under P, with no R between them, makes Deserialize return false and
            // record exactly one error.
            Assert.False(orphan.Deserialize(new PacketBuffer(PacketEncoding.GetBytes("H|\\^&\rP|1\rM|1|AMP|>16|R\rL|1|N\r"))));
            Assert.Single(orphan.ErrorList);

            // Records without a leading H are refused as well.
            Assert.False(new xMicroStorage().Deserialize(new PacketBuffer(PacketEncoding.GetBytes("P|1\rL|1|N\r"))));
        }
    }

    /// <summary>069 LabProt: the same link; the report is logged.</summary>
    public class LabProtTests
    {
        [Fact]
        public void J069_1_ReportIsAckedAndLogged()
        {
            var uid = Guid.NewGuid();
            // Logger.Options is process-wide, so it is saved here and restored in finally even
            // when an assertion fails.
            var saved = Logger.Options;
            // A fresh file name per run keeps older logs from satisfying the check.
            string log = Path.Combine(Path.GetTempPath(), "prineTia-labprot-" + Guid.NewGuid().ToString("N") + ".log");
            Logger.Options = new LoggerOptions { FixedLogFile = log, MaxLogLevel = LL.Debug2 };
            try
            {
                using (var dev = new DevicePlayer())
                using (var h = new EngineHarness())
                {
                    h.Start(EngineHarness.Module(uid, "labprot", "prineTia.Translator.LabProt.QuaritoLabProt, prineTia.Translator.LabProt", dev.Port, "param.ack_delay = 0"));
                    LabProDevice.Play(dev, LabProDevice.Report);
                    var until = DateTime.Now.AddSeconds(30);
                    // Polls every 100 ms for up to 30 s until the whole report text appears in the
                    // log. If it never does, the Assert below reports the failure.
                    while (!(File.Exists(log) && File.ReadAllText(log).Contains(LabProDevice.Report)) && DateTime.Now < until)
                        Thread.Sleep(100);
                    // The line must carry the type name and module name in brackets, followed by
                    // the report exactly as sent.
                    Assert.Contains("[QuaritoLabProt:labprot] " + LabProDevice.Report, File.ReadAllText(log));
                }
            }
            finally
            {
                Logger.Options = saved;
            }
        }

        [Fact]
        public void J069_1_ACorruptedFrameIsNaked()
        {
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Guid.NewGuid(), "labprot", "prineTia.Translator.LabProt.QuaritoLabProt, prineTia.Translator.LabProt", dev.Port, "param.ack_delay = 0"));
                // The assertions are inside SendCorrupted: ENQ must be ACKed and the bad frame
                // NAKed.
                LabProDevice.SendCorrupted(dev);
            }
        }
    }
}
