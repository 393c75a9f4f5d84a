/*
 * Drives four ASTM translator modules end to end over an E1381 link: LinkRig starts one module in
 * an EngineHarness aimed at a loopback DevicePlayer port. A test can then play the instrument side
 * byte by byte and see what the engine hands to the data server. Orders go in through Order, the
 * device side talks through Astm1381Device.Send and Receive, and results and statuses are awaited
 * on the harness, with statuses matched to the order by its MessageUid. The download type given to
 * each rig decides whether a stored order waits for a query or is sent at once. Refuse plays a
 * device that NAKs every frame, which each test class uses to check how its translator reports a
 * refused download.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>A part on the E1381 link with its device played on loopback and orders put in from the data server.</summary>
    internal sealed class LinkRig : IDisposable
    {
        /// <summary>
        /// Identifies the module both when it is started and when orders are addressed to it, so it
        /// must stay the same for the rig's lifetime.
        /// </summary>
        public readonly Guid Uid = Guid.NewGuid();
        /// <summary>
        /// Its Port is written into the module definition, so the engine connects to this player as
        /// its instrument.
        /// </summary>
        public readonly DevicePlayer Dev = new DevicePlayer();
        public readonly EngineHarness H = new EngineHarness();

        public LinkRig(string type_, string downloadType_)
        {
            // Each rig starts exactly one module named dev; the download type goes in as a
            // parameter string, and the tests use QueryBased, Auto, Manual and UploadOnly.
            H.Start(EngineHarness.Module(Uid, "dev", type_, Dev.Port, "param.download_type = " + downloadType_));
        }

        /// <summary>Puts an ASTM order in from the data server and gives the part a moment to take it.</summary>
        public xwmOrder Order(string astm_)
        {
            // The ASTM text, with records separated by carriage returns, is encoded with
            // PacketEncoding and tagged as an ASTM blob so the module parses it as an order.
            var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(astm_) };
            H.SendFromDataServer(Uid, order);
            Thread.Sleep(1000);
            // The same object is returned so StatusOf can match later statuses against its
            // MessageUid.
            return order;
        }

        /// <summary>The next status the data server gets, which must be about order_.</summary>
        public xwmStatus StatusOf(xwmOrder order_)
        {
            // Takes the next status in arrival order; a status about any other message fails the
            // test instead of being skipped.
            var status = H.WaitFor<xwmStatus>();
            Assert.Equal(order_.MessageUid, status.RefMessageUid);
            return status;
        }

        /// <summary>The device ACKs the host's ENQ, then NAKs each frame until the host gives up with EOT.</summary>
        public void Refuse()
        {
            // Reads until byte 5 (ENQ) and checks that it was the last byte taken, so the host
            // must be starting a transfer when this is called.
            Assert.Equal(5, Dev.TakeUntil(5, 30).Last());
            Dev.Send(new byte[] { 6 });
            // Each pass looks at the next byte: EOT ends the loop, and anything else starts a
            // frame, which is read through its closing line feed (10) and answered with NAK
            // (0x15), so the host keeps retrying until it sends EOT.
            while (Dev.WaitForBytes(1).FirstOrDefault() != 4)
            {
                Dev.TakeUntil(10);
                Dev.Send(new byte[] { 0x15 });
            }
            Dev.TakeUntil(4);
        }

        public void Dispose()
        {
            H.Dispose();
            Dev.Dispose();
        }
    }

    /// <summary>046 Biolis: tests as "code:component", flags and comment codes converted; orders on query or at once.</summary>
    public class BiolisTests
    {
        /// <summary>
        /// Assembly-qualified type name the engine loads for the module.
        /// </summary>
        private const string Type = "prineTia.Translator.Biolis.QuaritoBiolis, prineTia.Translator.Biolis";
        /// <summary>
        /// One patient and specimen SPEC1 with the single test GLU:1 and specimen type SRM; the
        /// colon form is what outgoing records turn back into components.
        /// </summary>
        private const string LisOrder = "H|\\^&|||LIS\rP|1|PAT1|||Doe^Ann||19700101|F\rO|1|SPEC1||^^^GLU:1|R||||||||||SRM\rL|1|N\r";

        [Fact]
        public void J046_1_ResultsAreSplitPerTestWithCodesAndFlagsConverted()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                // Two patients in one message: the first has a GLU result flagged PH with a
                // comment and a CRE result with status I, and the second has an action-A order
                // with a final result of 7.5.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i^System1|||||Host^P_1||P|1\rP|1|PAT1\r" +
                    "O|1|SPEC1|0^1^1|^^^GLU^1\\^^^CRE^1|R||||||Q||||Serum\r" +
                    "R|1|^^^GLU^1|5.5|mg/dL|1.0 to 10.0|PH||F\rC|1|I|P|G\r" +
                    "R|2|^^^CRE^1|40|U/L||N||I\rP|2|PAT2\rO|1|SPEC2|0^1^2|^^^GLU^1|R||||||A\rR|1|^^^GLU^1|7.5||||||F\rL|1|N\r");
                var ps = Astm.Of(rig.H.WaitFor<xwmResults>()).Header.Patients;
                var p = ps[0];
                // The two test ids in one O record become two orders, with GLU^1 turned into
                // GLU:1.
                Assert.Equal(new[] { "GLU:1", "CRE:1" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.Equal("7.5", ps[1].Orders.Single().Results.Single().f04_ResulValues[0]);
                // a QC order (action Q) marks its patient 12; any other action goes out as N
                Assert.Equal("12", p.f36x_PatientType);
                Assert.Equal("N", ps[1].Orders[0].f12_ActionCode);
                // The specimen description Serum is converted to the code SRM.
                Assert.Equal("SRM", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
                var r = p.Orders[0].Results.Single();
                Assert.Equal("GLU:1", r.f03_TestIds[0].c04_TestCode);
                Assert.Equal("5.5", r.f04_ResulValues[0]);
                // The device flag PH comes out as HH.
                Assert.Equal("HH", r.f07_ResultAbnormal[0]);
                // Comment code P is expanded to its text.
                Assert.Equal("The value exceeded the upper limit/the lower limit by prozone check.", r.Comments[0].f04c2_CommentText);
                Assert.Empty(p.Orders[1].Results); // the incomplete CRE result is dropped
            }
        }

        [Fact]
        public void J046_2_QueriedOrderIsSentAndCompletesAfterTheWait()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                // QueryBased keeps the order until the device asks for SPEC1.
                var order = rig.Order(LisOrder);
                // the first answer is refused; the order is asked for again and sent as the first time
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i\rQ|1|^SPEC1||^^^ALL\rL|1|N\r");
                rig.Refuse();
                // The refused answer is reported as a failure, but the order is still kept,
                // because the second query below gets it.
                Assert.Equal(kvStatusCode.TSSC_FAILURE, rig.StatusOf(order).StatusCode);
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i\rQ|1|^SPEC1||^^^ALL\rL|1|N\r");
                string sent = Astm1381Device.Receive(rig.Dev);
                Assert.StartsWith("H|\\^&|||xLab^P_1|||||BIOLIS50i^System1|||1\rP|1|PAT1||", sent);
                // On the way out, GLU:1 is split back into components with a trailing 0, and SRM
                // is written as Serum.
                Assert.Contains("O|1|SPEC1|0^1^1|^^^GLU^1^0|", sent);
                Assert.Contains("|Serum", sent);
                Assert.EndsWith("L|1|N\r", sent);
                var status = rig.StatusOf(order);
                // The second status for the same order follows the accepted transfer.
                Assert.Equal(kvStatusCode.TSSC_COMPLETE, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);
            }
        }

        [Theory]
        [InlineData("Auto")]
        [InlineData("Manual")]
        public void J046_2_OrderIsSentAtOnceAndTheDeviceReplyIsReported(string downloadType_)
        {
            using (var rig = new LinkRig(Type, downloadType_))
            {
                // With Auto or Manual the order goes out without a query, so the next message the
                // device sends back holds it.
                var order = rig.Order(LisOrder);
                Assert.Contains("O|1|SPEC1|", Astm1381Device.Receive(rig.Dev));
                // The device's reply to the download carries comment code A2 and is turned into
                // the order's status.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i\rP|1\rO|1|SPEC1|0^1^1|^^^GLU^1\rC|1|I|A2|G\rL|1|N\r");
                var status = rig.StatusOf(order);
                Assert.Equal(kvStatusCode.TSSC_STARTED, status.StatusCode);
                Assert.StartsWith("The designated sample", status.Message);
            }
        }

        [Fact]
        public void J046_2_AReplyWithoutCommentIsReported()
        {
            using (var rig = new LinkRig(Type, "Auto"))
            {
                var order = rig.Order(LisOrder);
                Astm1381Device.Receive(rig.Dev);
                // The same reply without a C record still yields a STARTED status.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i\rP|1\rO|1|SPEC1|0^1^1|^^^GLU^1\rL|1|N\r");
                Assert.Equal(kvStatusCode.TSSC_STARTED, rig.StatusOf(order).StatusCode);
            }
        }

        [Fact]
        public void J046_2_QueryWithoutOrderGetsAnEmptyReply()
        {
            using (var rig = new LinkRig(Type, "UploadOnly"))
            {
                rig.Order(LisOrder); // not kept when UploadOnly
                Astm1381Device.Send(rig.Dev, "H|\\^&|||BiOLiS50i\rQ|1|^SPEC1||^^^ALL\rL|1|N\r");
                // The reply to an unmatched query still has a header and a normal termination,
                // just no O record.
                string sent = Astm1381Device.Receive(rig.Dev);
                Assert.DoesNotContain("O|", sent);
                Assert.EndsWith("L|1|N\r", sent);
            }
        }

        [Fact]
        public void J046_2_OrderTheDeviceNaksIsReportedFailed()
        {
            using (var rig = new LinkRig(Type, "Auto"))
            {
                var order = rig.Order(LisOrder);
                rig.Refuse();
                var status = rig.StatusOf(order);
                Assert.Equal(kvStatusCode.TSSC_FAILURE, status.StatusCode);
                Assert.Equal("Instrument Nak'ed message", status.Message);
            }
        }
    }

    /// <summary>049 CLC6410: results forwarded as received; orders one test per order record.</summary>
    public class CLC6410Tests
    {
        private const string Type = "prineTia.Translator.CLC6410.QuaritoCLC6410, prineTia.Translator.CLC6410";
        /// <summary>
        /// Two tests, NA and K, in one O record with specimen type URN.
        /// </summary>
        private const string LisOrder = "H|\\^&|||LIS\rP|1|PAT1|||Doe^Ann||19700101|F\rO|1|SPEC1||^^^NA\\^^^K|R||||||||||URN\rL|1|N\r";

        [Fact]
        public void J049_1_ResultsAreForwarded()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                // Both results stay on the one order as received, in record order.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||CLC6410\rP|1|PAT1\rO|1|SPEC1||^^^NA\\^^^K\rR|1|^^^NA|140|mmol/L||N||F\rR|2|^^^K|4.1|mmol/L||N||F\rL|1|N\r");
                var o = Astm.Of(rig.H.WaitFor<xwmResults>()).Header.Patients[0].Orders.Single();
                Assert.Equal("SPEC1", o.f03_SpecimenIds[0]);
                Assert.Equal(new[] { "140", "4.1" }, o.Results.Select(r => r.f04_ResulValues[0]));
            }
        }

        [Theory]
        [InlineData("QueryBased")]
        [InlineData("Auto")]
        [InlineData("Manual")]
        public void J049_2_OrderIsSentOneTestPerRecordAndReported(string downloadType_)
        {
            using (var rig = new LinkRig(Type, downloadType_))
            {
                var order = rig.Order(LisOrder);
                // Only QueryBased waits for the device's query; Auto and Manual send as soon as
                // the order arrives, so the same assertions hold for all three.
                if (downloadType_ == "QueryBased")
                    Astm1381Device.Send(rig.Dev, "H|\\^&|||CLC6410\rQ|1|SPEC1||ALL\rL|1|N\r");
                string sent = Astm1381Device.Receive(rig.Dev);
                // The outgoing header has no sender fields, and the patient name's components are
                // joined with a space.
                Assert.StartsWith("H|\\^&\rP|1||||Doe Ann|||F||||||^\r", sent);
                // Each test gets its own O record, numbered from 1, with the specimen id extended
                // by ^^^0^N.
                Assert.Contains("O|1|SPEC1^^^0^N||^^^NA|R|", sent);
                Assert.Contains("O|2|SPEC1^^^0^N||^^^K|R|", sent);
                Assert.EndsWith("|2||||||||||O\rL|1|N\r", sent); // urine is "2"
                var status = rig.StatusOf(order);
                // This translator reports success as Ok, with a message that differs from the
                // other translators.
                Assert.Equal(kvStatusCode.Ok, status.StatusCode);
                Assert.Equal("Download Successful", status.Message);
            }
        }

        [Fact]
        public void J049_2_QueryWithoutOrderGetsTerminationI()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                Astm1381Device.Send(rig.Dev, "H|\\^&|||CLC6410\rQ|1|NOSUCH||ALL\rL|1|N\r");
                // An unknown specimen is answered with only a header and a termination record with
                // code I.
                Assert.Equal("H|\\^&\rL|1|I\r", Astm1381Device.Receive(rig.Dev));
            }
        }

        [Fact]
        public void J049_2_OrderTheDeviceNaksIsReportedFailed()
        {
            using (var rig = new LinkRig(Type, "Auto"))
            {
                var order = rig.Order(LisOrder);
                rig.Refuse();
                var status = rig.StatusOf(order);
                // The same refusal that other translators report under their own failure codes is
                // Fail here.
                Assert.Equal(kvStatusCode.Fail, status.StatusCode);
                Assert.Equal("Instrument Nak'ed message", status.Message);
            }
        }
    }

    /// <summary>050 cobas 6000: results with codes, flags and alarms mapped; orders answer the query's barcode.</summary>
    public class Cobas6000Tests
    {
        private const string Type = "prineTia.Translator.Cobas6000.QuaritoCobas6000, prineTia.Translator.Cobas6000";
        /// <summary>
        /// Specimen id 100234 with tests 10 and 20, priority S and specimen type SRM.
        /// </summary>
        private const string LisOrder = "H|\\^&|||LIS\rP|1|PAT1|||Doe^Ann^M||19700101|F\rO|1|100234||^^^10\\^^^20|S||||||||||SRM\rL|1|N\r";
        /// <summary>
        /// A query for barcode 100234 that also carries rack and position components, which the
        /// replies copy.
        /// </summary>
        private const string Query = "H|\\^&|||H7600^1|||||host|TSREQ^REAL|P|1\rQ|1|^^100234^0^50001^001^^S1^SC||ALL||||||||O\rL|1|N\r";

        [Fact]
        public void J050_1_ResultsAreForwardedWithCodesFlagsAndAlarmsMapped()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                // The specimen id arrives with a trailing space, the order has action code Q and
                // specimen code 1, the first result is flagged X with alarm comment 12, and the
                // second is flagged H.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||H7600^1|||||host|RSUPL^REAL|P|1\rP|1\r" +
                    "O|1|100234 |0^50001^001^^S1^SC|^^^10^0|R||||||Q||||1\r" +
                    "R|1|^^^10/0^^^^^^LAB7|12.3|mg/dL||X||F\rC|1|I|12|I\r" +
                    "R|2|^^^20/0^^^^^^LAB7|4.5|mg/dL||H||F\rL|1|N\r");
                var p = Astm.Of(rig.H.WaitFor<xwmResults>()).Header.Patients[0];
                // Action Q marks the patient type 12, as in the J046 tests.
                Assert.Equal("12", p.f36x_PatientType);
                // The lab id is taken from the tenth component of the result's test id field.
                Assert.Equal("LAB7", p.f04_LabId);
                var o = p.Orders[0];
                // The trailing space is trimmed, and specimen code 1 becomes SRM.
                Assert.Equal("100234", o.f03_SpecimenIds[0]);
                Assert.Equal("SRM", o.f16_SpecimenDescriptor.c01_SpecimenType);
                // The /0 suffix of each test id is dropped.
                Assert.Equal(new[] { "10", "20" }, o.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                // Flag X clears the abnormal flag and turns the result status from F into W, while
                // H is kept with status F.
                Assert.Equal(new[] { "", "H" }, o.Results.Select(r => r.f07_ResultAbnormal.FirstOrDefault() ?? ""));
                Assert.Equal(new[] { "W", "F" }, o.Results.Select(r => r.f09_ResultStatus));
                // Alarm code 12 is expanded to its text.
                Assert.Equal("Standard Solution 1 Absorbance Abnormal", o.Results[0].Comments[0].f04c2_CommentText);
            }
        }

        [Fact]
        public void J050_2_QueriedOrderIsSentWithTheQuerysRackAndReported()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                var order = rig.Order(LisOrder);
                // the first answer is refused; the order is asked for again and sent as the first time
                Astm1381Device.Send(rig.Dev, Query);
                rig.Refuse();
                // A refused download here is reported as INFORMATION rather than a failure, and
                // the order stays stored.
                Assert.Equal(kvStatusCode.INFORMATION, rig.StatusOf(order).StatusCode);
                Astm1381Device.Send(rig.Dev, Query);
                string sent = Astm1381Device.Receive(rig.Dev);
                Assert.StartsWith("H|\\^&|||host|||||H7600^1|TSDWN^REPLY|P|1\rP|1||100234||Doe^Ann|||F\r", sent);
                // The reply copies the query's rack fields with their first component left empty,
                // lists both tests in one O record, and sends priority R and action A.
                Assert.Contains("\rO|1|100234|^50001^001^^S1^SC|^^^10\\^^^20|R||||||A||||1||||||||||O\r", sent);
                Assert.EndsWith("L|1|N\r", sent);
                var status = rig.StatusOf(order);
                Assert.Equal(kvStatusCode.COMPLETE, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);
            }
        }

        [Theory]
        [InlineData("Auto")]
        [InlineData("Manual")]
        public void J050_2_OrderIsSentAtOnceAndReported(string downloadType_)
        {
            using (var rig = new LinkRig(Type, downloadType_))
            {
                var order = rig.Order(LisOrder);
                // Sent at once, priority S goes out as S^ followed by a space, unlike the R used
                // in a query reply.
                Assert.Contains("O|1|100234||^^^10\\^^^20|S^ |", Astm1381Device.Receive(rig.Dev));
                Assert.Equal(kvStatusCode.COMPLETE, rig.StatusOf(order).StatusCode);
            }
        }

        [Fact]
        public void J050_2_QueryWithoutOrderGetsTerminationI()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                Astm1381Device.Send(rig.Dev, Query);
                // With no stored order, the reply has an empty specimen id, the query's rack
                // fields with their leading 0, and termination code I.
                Assert.Equal("H|\\^&|||Host||||||TSDWN^REPLY\rP|1\rO|1||0^50001^001^^S1^SC\rL|1|I\r", Astm1381Device.Receive(rig.Dev));
            }
        }

        [Fact]
        public void J050_2_OrderTheDeviceNaksIsReported()
        {
            using (var rig = new LinkRig(Type, "Auto"))
            {
                var order = rig.Order(LisOrder);
                rig.Refuse();
                var status = rig.StatusOf(order);
                // A refused download is reported as INFORMATION with the NAK message.
                Assert.Equal(kvStatusCode.INFORMATION, status.StatusCode);
                Assert.Equal("Instrument Nak'ed message", status.Message);
            }
        }
    }

    /// <summary>055 cobas e411: one order per result; a numeric sample id's query answered with its tests.</summary>
    public class E411Tests
    {
        private const string Type = "prineTia.Translator.e411.Tpme411, prineTia.Translator.e411";
        /// <summary>
        /// Numeric specimen id 123456 with tests TSH and FT4.
        /// </summary>
        private const string LisOrder = "H|\\^&|||LIS\rP|1|PAT1|||Doe^Ann||19700101|F\rO|1|123456||^^^TSH\\^^^FT4|R||||||||||SRM\rL|1|N\r";

        [Fact]
        public void J055_1_EachResultIsForwardedAsItsOwnOrder()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                // Two patients: the first order carries two tests with a result each, and the
                // second one test; specimen id 123456 has a trailing space.
                Astm1381Device.Send(rig.Dev, "H|\\^&|||cobas-e411^1|||||host|RSUPL^REAL|P|1\rP|1\r" +
                    "O|1|123456 |0^1^2|^^^1234/1\\^^^5678/1|R||||||N\r" +
                    "R|1|^^^1234/1|2.1|mIU/L||N||F\rR|2|^^^5678/1|15|pmol/L||H||F\r" +
                    "P|2\rO|1|654321|0^1^3|^^^1234/1|R\rR|1|^^^1234/1|3.3|||||F\rL|1|N\r");
                var xwm = rig.H.WaitFor<xwmResults>();
                // Everything is still forwarded as one ASTM message, with a single L record.
                Assert.Single(PacketEncoding.GetString(xwm.BinaryBlob).Split('\r'), l => l.StartsWith("L|"));
                var ps = Astm.Of(xwm).Header.Patients;
                var p = ps[0];
                Assert.Equal(("654321", "3.3"), (ps[1].Orders.Single().f03_SpecimenIds[0], ps[1].Orders[0].Results[0].f04_ResulValues[0]));
                // The first O record is split into one order per test, each code losing its /1
                // suffix, and each order keeps the trimmed specimen id.
                Assert.Equal(new[] { "1234", "5678" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.All(p.Orders, o => Assert.Equal("123456", o.f03_SpecimenIds[0]));
                var r = p.Orders[1].Results.Single();
                Assert.Equal("15", r.f04_ResulValues[0]);
                Assert.Equal("pmol/L", r.f05_Units);
                Assert.Equal("H", r.f07_ResultAbnormal[0]);
            }
        }

        [Fact]
        public void J055_2_QueriedSampleIsAnsweredWithItsTests()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                var order = rig.Order(LisOrder);
                // Asks for numeric id 123456 with rack fields 0^1^2^^S1^SC.
                string query = "H|\\^&|||cobas-e411^1|||||host|TSREQ^REAL|P|1\rQ|1|^^123456^0^1^2^^S1^SC||ALL||||||||O\rL|1|N\r";
                Astm1381Device.Send(rig.Dev, query);
                // The reply swaps the sender and receiver names, copies the rack fields including
                // the leading 0, adds component 1 to each test, sets action A and ends the O
                // record with Q.
                Assert.Equal("H|\\^&|||host^1|||||cobas-e411|TSDWN^REPLY|P|1\rP|1\r" +
                    "O|1|123456|0^1^2^^S1^SC|^^^TSH^1\\^^^FT4^1|R||||||A||||1||||||||||Q\rL|1|N\r", Astm1381Device.Receive(rig.Dev));
                // Success is reported once the reply has gone out.
                Assert.Equal(kvStatusCode.Success, rig.StatusOf(order).StatusCode);
                Astm1381Device.Send(rig.Dev, query); // downloaded, so no longer stored
                // After the download the order is gone, so the same query gets an O record with an
                // empty test field.
                Assert.Contains("O|1|123456|0^1^2^^S1^SC||R|", Astm1381Device.Receive(rig.Dev));
            }
        }

        [Theory]
        [InlineData("Auto")]
        [InlineData("Manual")]
        public void J055_2_OrderIsSentAtOnceAndReported(string downloadType_)
        {
            using (var rig = new LinkRig(Type, downloadType_))
            {
                var order = rig.Order(LisOrder);
                // Sent at once, priority R goes out as R^ followed by a space.
                Assert.Contains("O|1|123456||^^^TSH\\^^^FT4|R^ |", Astm1381Device.Receive(rig.Dev));
                var status = rig.StatusOf(order);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);
            }
        }

        [Fact]
        public void J055_2_NonNumericSampleGetsAnEmptyOrder()
        {
            using (var rig = new LinkRig(Type, "QueryBased"))
            {
                rig.Order(LisOrder);
                Astm1381Device.Send(rig.Dev, "H|\\^&|||cobas-e411^1\rQ|1|^^AB12^0^1^2^^S1^SC||ALL\rL|1|N\r");
                // AB12 gets an O record with its id and the rack fields but no tests.
                Assert.Contains("O|1|AB12|0^1^2^^S1^SC||R||||||A||||1|", Astm1381Device.Receive(rig.Dev));
            }
        }

        [Fact]
        public void J055_2_OrderTheDeviceNaksIsReportedFailed()
        {
            using (var rig = new LinkRig(Type, "Auto"))
            {
                var order = rig.Order(LisOrder);
                rig.Refuse();
                var status = rig.StatusOf(order);
                // This translator reports the refusal as Failed.
                Assert.Equal(kvStatusCode.Failed, status.StatusCode);
                Assert.Equal("Instrument Nak'ed message", status.Message);
            }
        }
    }
}
