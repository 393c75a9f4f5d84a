/*
 * Runs the translator end to end against a DevicePlayer that plays the device side of a
 * serial-style link. Each test starts a harness with one module on the player's port, sends frames
 * built with Frame, and checks two things: the bytes the host writes back, and the messages the
 * harness sees going to the data server. Orders are fed in with SendFromDataServer before the
 * device queries for them, and result or status messages are awaited with WaitFor.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>054 Dimension: STX, fields each ended by FS, two hex digits of the byte sum after STX through the last FS, ETX.</summary>
    public class DimensionTests
    {
        /// <summary>
        /// A fresh uid for each run; Start and SendFromDataServer both use it, so orders are routed
        /// to the module this class starts.
        /// </summary>
        private static readonly Guid DimUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.Dimension.QuaritoDimension, prineTia.Translator.Dimension";
        private const char FS = '\u001C';

        /// <summary>The frame of fields_, each followed by FS.</summary>
        public static string Frame(bool goodChecksum_, params string[] fields_)
        {
            // Every field, including the last, gets its own FS, so an empty field still adds one
            // FS and Frame("N") has the body N then FS.
            string body = string.Concat(fields_.Select(f => f + FS));
            // The sum covers the body only, never the STX. Adding 1 for a bad frame shifts the low
            // byte, so the two digits never match what the receiver computes.
            int sum = PacketEncoding.GetBytes(body).Sum(b => b) + (goodChecksum_ ? 0 : 1);
            // Only the low byte of the sum is kept, written as two uppercase hex digits: a sum of
            // 0x1A3 goes out as A3, and 0x0A as 0A.
            return "\u0002" + body + (sum & 0xFF).ToString("X2") + "\u0003";
        }

        public static string Frame(params string[] fields_) => Frame(true, fields_);

        /// <summary>
        /// lines_ are extra settings added to the module section, as the checksum and polling tests
        /// use them.
        /// </summary>
        private static EngineHarness Start(DevicePlayer dim_, params string[] lines_)
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(DimUid, "dim", Type, dim_.Port, lines_));
            return h;
        }

        [Fact]
        public void J054_1_ResultRecordIsAckedAndForwarded()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim))
            {
                // time as ssmmHHddMMyy; two tests of four fields each
                dim.Send(Frame("R", "0", "PAT1", "ACC1", "", "", "", "563412150626", "", "", "2", "GLU", "5.4", "mmol/L", "0", "NA", "140", "mEq/L", "0"));
                // The host is expected to ACK the result frame and then send its own M frame with
                // A and an empty field.
                Assert.Equal("\u0006" + Frame("M", "A", ""), dim.TakeText(Frame("M", "A", ""), 10));

                // The test expects two orders from one R record whose test count is 2, with the NA
                // test in the second, and ACC1 as both specimen ids of that order.
                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("PAT1", p.f03_PracticeId);
                Assert.Equal(2, p.Orders.Count);
                Assert.Equal("ACC1", p.Orders[1].f03_SpecimenIds[0]);
                Assert.Equal("ACC1", p.Orders[1].f04_InstumentSpecimenIds[0]);
                var r = p.Orders[1].Results[0];
                Assert.Equal("NA", r.f03_TestIds[0].c04_TestCode);
                Assert.Equal("140", r.f04_ResulValues[0]);
                Assert.Equal("mEq/L", r.f05_Units);
                Assert.Equal("F", r.f09_ResultStatus);
                // 563412150626 read as ssmmHHddMMyy is 56 s, 34 min, 12 h, day 15, month 06, year
                // 26, which gives this DateTime.
                Assert.Equal(new DateTime(2026, 6, 15, 12, 34, 56), r.f13_CompletedTimestamp);
            }
        }

        [Theory]
        [InlineData("YES", "\u0015")]
        [InlineData("NO", "\u0006")]
        public void J054_1_BadChecksumIsNakedWhenValidated(string validate_, string answer_)
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim, "param.validate_checksum = " + validate_))
            {
                // With validation on, the deliberately wrong checksum must draw a NAK; with
                // validation off, the same frame is accepted with an ACK.
                dim.Send(Frame(false, "C", "1"));
                Assert.Equal(answer_, PacketEncoding.GetString(dim.WaitForBytes(1)).Substring(0, 1));
            }
        }

        [Fact]
        public void J054_2_PollIsAnsweredWithNoRequest()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim))
            {
                // the frame arrives in two reads
                string poll = Frame("P", "1", "1", "000012150626");
                // The first five chars are STX, P, FS, 1, FS, so the split falls inside the frame,
                // and the translator must join the two reads before checking the frame.
                dim.Send(poll.Substring(0, 5));
                Thread.Sleep(300);
                dim.Send(poll.Substring(5));
                Assert.Equal("\u0006" + Frame("N"), dim.TakeText(Frame("N"), 10));
            }
        }

        [Fact]
        public void J054_2_SampleQueryIsAnsweredWithTheQueuedOrderAndAcceptIsReported()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim))
            {
                // Two patients: PAT9 has two O records on SPEC9 (GLU and NA), and PAT10 has one on
                // SPEC10 (K).
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT9\rO|1|SPEC9||^^^GLU|R||||||||||SRM\rO|2|SPEC9||^^^NA|R||||||||||SRM\rP|2|PAT10\rO|1|SPEC10||^^^K|R||||||||||URN\rL|1|N\r") };
                h.SendFromDataServer(DimUid, order);
                // Gives the order time to reach the translator before the device asks for SPEC9.
                Thread.Sleep(1000);
                dim.Send(Frame("I", "SPEC9"));
                // one D record with the tests of both O records, then one of its own for the second patient
                string request = Frame("D", "0", "0", "A", "PAT9", "SPEC9", "1", "", "0", "1", "**", "1", "2", "GLU", "NA");
                string second = Frame("D", "0", "0", "A", "PAT10", "SPEC10", "3", "", "0", "1", "**", "1", "1", "K");
                // Only SPEC9 was queried, yet both D frames follow the ACK in one reply; the two
                // tests of PAT9 share one D frame.
                Assert.Equal("\u0006" + request + second, dim.TakeText(second, 10));

                // The device ACKs the D frames and then accepts them with M A, which must come
                // back as Succeeded for the original order's uid.
                dim.Send("\u0006");
                dim.Send(Frame("M", "A", ""));
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Succeeded, status.StatusCode);
            }
        }

        [Fact]
        public void J054_2_RejectionIsReportedWithItsReason()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT8\rO|1|SPEC8||^^^GLU\rL|1|N\r") };
                h.SendFromDataServer(DimUid, order);
                Thread.Sleep(1000);
                dim.Send(Frame("I", "SPEC8"));
                // Skips the host's reply up to its ETX before the device ACKs it.
                dim.TakeText("\u0003", 10);
                dim.Send("\u0006");
                // A rejection with reason 5; the test expects Failed, with the reason's text as
                // the status message.
                dim.Send(Frame("M", "R", "5"));
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Failed, status.StatusCode);
                Assert.Equal("Error in test request", status.Message);
            }
        }

        [Fact]
        public void J054_2_UnknownSampleGetsNoRequest()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim))
            {
                dim.Send(Frame("I", "NOSUCH"));
                Assert.Equal("\u0006" + Frame("N"), dim.TakeText(Frame("N"), 10));
            }
        }

        [Fact]
        public void J054_2_HostOpensAnExchangeEachPollingPeriod()
        {
            using (var dim = new DevicePlayer())
            using (var h = Start(dim, "param.polling_period = 1"))
            {
                // With a one-second polling period, the host opens an exchange by sending STX
                // unprompted.
                Assert.Equal("\u0002", dim.TakeText("\u0002", 10));
                dim.Send("\u0006");
                // after the ACK the line is idle: a poll is answered
                dim.Send(Frame("P", "1", "1", "000012150626"));
                Assert.Contains(Frame("N"), dim.TakeText(Frame("N"), 10));
            }
        }
    }
}
