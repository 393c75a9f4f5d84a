/*
 * End-to-end tests for a translator whose analyser sends ENQ, then STX, the raw records and ETX,
 * then EOT, with no frames or checksums, and the engine ACKs each step. Transfer plays that
 * sending side, splitting the records over two reads, and the tests check the forwarded results as
 * parsed by Astm.Of. On the query path, orders queued with SendFromDataServer are answered after
 * the analyser's query transfer: the engine opens its own ENQ/STX/records/ETX/EOT transfer, the
 * test ACKs it step by step, and an xwmStatus reports whether the download completed. Timing
 * matters, because the engine checks its queue on a fixed period and several tests sleep to place
 * events between those checks.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>070 Maglumi 800: ENQ, STX, the ASTM records up to "L|1|N", ETX, EOT, each step answered by ACK; no checksums.</summary>
    public class Maglumi800Tests
    {
        private static readonly Guid MagUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.Maglumi800.Maglumi800, prineTia.Translator.Maglumi800";
        /// <summary>
        /// Control characters are held as strings so they concatenate with record text and compare
        /// directly with what TakeText returns.
        /// </summary>
        private const string ENQ = "\u0005", ACK = "\u0006", STX = "\u0002", ETX = "\u0003", EOT = "\u0004";

        private static EngineHarness Start(DevicePlayer mag_)
        {
            var h = new EngineHarness();
            // With QueryBased, a queued order in these tests goes out only after the analyser
            // queries its specimen.
            h.Start(EngineHarness.Module(MagUid, "maglumi", Type, mag_.Port, "param.download_type = QueryBased"));
            return h;
        }

        /// <summary>Sends text_ as the analyser does, one step per ACK; what came back after the EOT is returned.</summary>
        private static string Transfer(DevicePlayer mag_, string text_, string after_, bool etxInTheLastRead_ = false)
        {
            mag_.Send(ENQ);
            Assert.Equal(ACK, mag_.TakeText(ACK, 10));
            mag_.Send(STX);
            Assert.Equal(ACK, mag_.TakeText(ACK, 10));
            // the records may come in several reads; ETX on its own or with the last
            mag_.Send(text_.Substring(0, 20));
            Thread.Sleep(200);
            mag_.Send(text_.Substring(20) + (etxInTheLastRead_ ? ETX : ""));
            Thread.Sleep(200);
            if (!etxInTheLastRead_)
                mag_.Send(ETX);
            // One ACK comes for ETX, whether ETX arrived alone or with the last records.
            Assert.Equal(ACK, mag_.TakeText(ACK, 10));
            mag_.Send(EOT);
            return mag_.TakeText(after_, 10);
        }

        [Fact]
        public void J070_1_ResultsAreAckedAndForwarded()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                string text = "H|\\^&||PSWD|Maglumi 800|||||Lis||P|E1394-97|20260615\rP|1\rO|1|SPEC1||^^^TSH\rR|1|^^^TSH|1.23|uIU/mL|0.3 to 4.2|N||F||||20260615123456\rL|1|N\r";
                // No order is queued, so only the ACK of EOT comes back.
                Assert.Equal(ACK, Transfer(mag, text, ACK, etxInTheLastRead_: true));

                var results = h.WaitFor<xwmResults>();
                Assert.Equal(MagUid, results.SourceDeviceUid);
                var o = Astm.Of(results).Header.Patients[0].Orders[0];
                Assert.Equal("SPEC1", o.f03_SpecimenIds[0]);
                var r = o.Results[0];
                Assert.Equal("TSH", r.f03_TestIds[0].c04_TestCode);
                Assert.Equal("1.23", r.f04_ResulValues[0]);
                Assert.Equal("uIU/mL", r.f05_Units);
                // "0.3 to 4.2" is split into low and high bounds; only the low bound is checked.
                Assert.Equal("0.3", r.f06_ReferenceRanges[0].c01_Lo);
                Assert.Equal("N", r.f07_ResultAbnormal[0]);
                // The 14-digit completion stamp in field 13 is parsed into a DateTime.
                Assert.Equal(new DateTime(2026, 6, 15, 12, 34, 56), r.f13_CompletedTimestamp);
            }
        }

        [Fact]
        public void J070_2_QueryIsAnsweredWithTheQueuedOrderInMaglumiForm()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&|||LIS|||||||P||20260615100000\rP|1|PAT2|||Doe^Jane||19800102|F\rO|1|SPEC2||^^^TSH\\^^^FT4|S||||||||||^URN\rL|1|N\r") };
                h.SendFromDataServer(MagUid, order);
                // The pause lets the order reach the module's queue before the query arrives.
                Thread.Sleep(1000);

                // the answer opens with ENQ once the query's transfer is over
                Assert.Equal(ACK + ENQ, Transfer(mag, "H|\\^&\rQ|1|^SPEC2||ALL\rL|1|N\r", ENQ));
                // Each ACK from the test releases the next step of the engine's transfer: STX,
                // then the records ending in ETX, then EOT.
                mag.Send(ACK);
                Assert.Equal(STX, mag.TakeText(STX, 10));
                mag.Send(ACK);
                string text = mag.TakeText(ETX, 10);
                Assert.EndsWith("L|1|N\r" + ETX, text);
                mag.Send(ACK);
                Assert.Equal(EOT, mag.TakeText(EOT, 10));
                mag.Send(ACK);

                // Complete follows the last ACK, and the status refers back to the order's
                // MessageUid.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Complete, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);

                var astm = new xAstmStorage();
                Assert.True(astm.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(text))));
                Assert.Equal("LIS", astm.Header.f05_SenderId[0]);
                // The sender id is copied from the order's header, while the receiver name is one
                // the module fills in itself.
                Assert.Equal("Maglumi User", astm.Header.f10_ReceiverID.c01_c1);
                Assert.Equal(new DateTime(2026, 6, 15, 10, 0, 0), astm.Header.f14_Timestamp);
                var p = astm.Header.Patients[0];
                // The components of the order's patient name come out joined by a space in the
                // last-name field.
                Assert.Equal("Doe Jane", p.f06_Patient.c01_LastName);
                Assert.Equal("F", p.f09_Sex);
                // The order's eight-digit birth date appears in the visit id field, padded with
                // six zeros.
                Assert.Equal("19800102000000", p.f15_VisitId);
                // one order record per test; the source URN is sent as type 2, priority R
                Assert.Equal(new[] { "TSH", "FT4" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.All(p.Orders, o => Assert.Equal("SPEC2", o.f03_SpecimenIds[0]));
                Assert.All(p.Orders, o => Assert.Equal("R", o.f06_Priorities[0]));
                Assert.All(p.Orders, o => Assert.Equal("2", o.f16_SpecimenDescriptor.c01_SpecimenType));
            }
        }

        [Fact]
        public void J070_2_ANakedDownloadIsReportedFailed_J070_1_ResultsInOneWriteAreTakenAfter()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1\rO|1|SPEC3||^^^TSH\rL|1|N\r") };
                h.SendFromDataServer(MagUid, order);
                Thread.Sleep(1000);
                Assert.Equal(ACK + ENQ, Transfer(mag, "H|\\^&\rQ|1|^SPEC3||ALL\rL|1|N\r", ENQ));
                // A NAK is sent in place of the ACK the engine's ENQ waits for, and the download
                // is reported as Failure for the same order.
                mag.Send("\u0015");
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Failure, status.StatusCode);
                // The line is free again, so the analyser can start its own transfer at once.
                mag.Send(ENQ);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                // STX, the records and ETX in one write
                mag.Send(STX + "H|\\^&\rP|1\rO|1|SPEC3||^^^TSH\rR|1|^^^TSH|1.5\rL|1|N\r" + ETX);
                // The ACKs for STX and for ETX arrive together, so both were found in one read.
                Assert.Equal(ACK + ACK, mag.TakeText(ACK + ACK, 10));
                mag.Send(EOT);
                Assert.Equal("1.5", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].Results[0].f04_ResulValues[0]);
            }
        }

        [Fact]
        public void J070_1_ATransferCutShortEndsAfterTheWait()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                mag.Send(ENQ);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                mag.Send(STX);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                mag.Send("H|\\^&\rP|1\rO|1|SPEC4"); // and no more
                // The test relies on 11 s being past the engine's wait for the missing ETX, after
                // which the partial records are dropped.
                Thread.Sleep(11000);
                Assert.Equal(ACK, Transfer(mag, "H|\\^&\rP|1\rO|1|SPEC5||^^^TSH\rR|1|^^^TSH|2.5\rL|1|N\r", ACK));
                // Single() on both patient and order proves nothing from the cut-short SPEC4
                // transfer was joined to the new one.
                Assert.Equal("SPEC5", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients.Single().Orders.Single().f03_SpecimenIds[0]);
            }
        }

        [Fact]
        public void J070_2_AQueuedAnswerWaitsWhileTheAnalyzerSends()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                foreach (var spec in new[] { "SPEC6", "SPEC7" })
                    h.SendFromDataServer(MagUid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1\rO|1|" + spec + "||^^^TSH\rL|1|N\r") });
                Thread.Sleep(1000);
                // the engine looks at its queue every 500 ms; the ENQ of SPEC6's answer shows when
                Assert.Equal(ACK + ENQ, Transfer(mag, "H|\\^&\rQ|1|^SPEC6||ALL\rL|1|N\r", ENQ));
                // The sleeps below are measured from the moment the ENQ of SPEC6's answer was
                // read.
                var pass = DateTime.Now;
                mag.Send(ACK);
                mag.TakeText(STX, 10);
                mag.Send(ACK);
                mag.TakeText(ETX, 10);
                mag.Send(ACK);
                mag.TakeText(EOT, 10);
                mag.Send(ACK);
                // SPEC7 is asked for between two looks, and the analyzer's results follow at once
                Thread.Sleep(Math.Max(0, 700 - (int)(DateTime.Now - pass).TotalMilliseconds));
                mag.Send(ENQ);
                mag.TakeText(ACK, 10);
                // The SPEC7 query comes as STX, records and ETX in one write, so both ACKs arrive
                // together.
                mag.Send(STX + "H|\\^&\rQ|1|^SPEC7||ALL\rL|1|N\r" + ETX);
                mag.TakeText(ACK + ACK, 10);
                // EOT is sent about 1200 ms after the reference point, ending the query's
                // transfer.
                Thread.Sleep(Math.Max(0, 1200 - (int)(DateTime.Now - pass).TotalMilliseconds));
                mag.Send(EOT);
                // Only ACK is expected. The SPEC7 answer must wait, because the analyser opens its
                // own transfer right after, and the answer shows up only once that transfer ends.
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                mag.Send(ENQ);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                // Keeping the transfer open across a queue check shows the check does not start
                // the queued answer mid-transfer.
                Thread.Sleep(700); // past the next look
                mag.Send(STX);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                mag.Send("H|\\^&\rP|1\rO|1|SPEC7||^^^TSH\rR|1|^^^TSH|3.5\rL|1|N\r" + ETX);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
                mag.Send(EOT);
                Assert.Equal("3.5", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].Results[0].f04_ResulValues[0]);
                Assert.Equal(ACK + ENQ, mag.TakeText(ENQ, 10)); // then SPEC7's answer
            }
        }

        [Fact]
        public void J070_2_QueryWithoutOrderGetsAnEmptyTransfer()
        {
            using (var mag = new DevicePlayer())
            using (var h = Start(mag))
            {
                Assert.Equal(ACK + ENQ, Transfer(mag, "H|\\^&\rQ|1|^NOSUCH||ALL\rL|1|N\r", ENQ));
                mag.Send(ACK);
                // With no order for the queried specimen, the engine's transfer has no STX or
                // records, so EOT follows the ACK directly.
                Assert.Equal(EOT, mag.TakeText(EOT, 10));
                mag.Send(ACK);
                // the line is idle again: a new transfer is taken
                Thread.Sleep(300);
                mag.Send(ENQ);
                Assert.Equal(ACK, mag.TakeText(ACK, 10));
            }
        }
    }
}
