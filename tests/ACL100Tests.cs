/*
 * Tests of the ACL100 translator, each run against a fresh engine harness and a DevicePlayer that
 * plays the instrument on its port. Frame builds the device's messages, including ones with a
 * wrong checksum. Each test then checks either what comes back to the device (an ack or a nak) or
 * what the engine hands on: results tagged with their source device, or a status for a routed
 * order.
 */
using System;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>019 ACL100: ':' + 16-character header (body length in hex at 13..14), body, two hex checksum characters; "!" + header[1..4] acks, "!????" naks.</summary>
    public class ACL100Tests
    {
        /// <summary>
        /// Created once per test run; the results are checked to carry it as their source device,
        /// which ties the module entry to what the engine forwards.
        /// </summary>
        private static readonly Guid AclUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.ACL100.QuaritoACL100, prineTia.Translator.ACL100";

        /// <summary>The frame of body_ under the header numbered seq_; its checksum is the byte sum of header and body, modulo 256, in hex.</summary>
        public static string Frame(string seq_, string body_, bool goodChecksum_ = true)
        {
            // For seq "0001" and body "T1020000" (8 characters) this gives ":0001", eight zeros,
            // "08" and "00": 17 characters with the colon, so the length sits at index 13..14.
            string header = ":" + seq_ + "00000000" + body_.Length.ToString("X2") + "00";
            // Adding 1 when goodChecksum_ is false makes the two hex characters differ from the
            // true sum, which the nak test relies on.
            int sum = PacketEncoding.GetBytes(header + body_).Sum(b => b) + (goodChecksum_ ? 0 : 1);
            // Only the low byte of the sum is kept, so the checksum is always two uppercase hex
            // characters.
            return header + body_ + (sum & 0xFF).ToString("X2");
        }

        private static EngineHarness Start(DevicePlayer acl_, params string[] lines_)
        {
            var h = new EngineHarness();
            // lines_ are extra configuration lines for the module, such as the checksum switch.
            h.Start(EngineHarness.Module(AclUid, "acl", Type, acl_.Port, lines_));
            return h;
        }

        [Fact]
        public void J019_1_MessageGroupIsAckedAndForwardedAsAstm()
        {
            using (var acl = new DevicePlayer())
            using (var h = Start(acl))
            {
                // the first message names the test (T1) and how many follow (02); type 21 is the
                // sample of result type 01
                acl.Send(Frame("0001", "T1020000"));
                Assert.Equal("!0001", acl.TakeText("!0001"));
                acl.Send(Frame("0002", "SAMPLE000001" + "21" + "00"));
                Assert.Equal("!0002", acl.TakeText("!0002"));
                // The leading CR LF lies between frames and must be skipped without spoiling the
                // third frame.
                acl.Send("\r\n" + Frame("0003", "RESULT000001" + "01" + "00"));
                Assert.Equal("!0003", acl.TakeText("!0003"));

                // Results reach the engine only after the third message, because the first one
                // announced two more; all three arrive as one result message.
                var results = h.WaitFor<xwmResults>();
                Assert.Equal(AclUid, results.SourceDeviceUid);
                var order = Astm.Of(results).Header.Patients[0].Orders[0];
                Assert.Equal("SAMPLE000001", order.f04_InstumentSpecimenIds[0]);
                Assert.Equal("T1", order.f05_TestIds[0].c04_TestCode);
                Assert.Single(order.Results);
                Assert.Equal("T1", order.Results[0].f03_TestIds[0].c04_TestCode);
            }
        }

        [Theory]
        [InlineData("Yes", "!????")]
        [InlineData("No", "!0001")]
        public void J019_1_BadChecksumIsNakedOnlyWhenValidated(string validate_, string answer_)
        {
            using (var acl = new DevicePlayer())
            using (var h = Start(acl, "param.validate_checksum = " + validate_))
            {
                acl.Send(Frame("0001", "T1020000", goodChecksum_: false));
                // Any "!" answer within 10 seconds is taken, so both a nak and an ack are caught
                // and compared.
                Assert.Equal(answer_, acl.TakeText("!", 10));
            }
        }

        [Fact]
        public void J019_1_FrameSplitAcrossReadsIsAssembled()
        {
            using (var acl = new DevicePlayer())
            using (var h = Start(acl, "param.validate_checksum = Yes"))
            {
                string frame = Frame("0001", "T1020000");
                // The 27 characters are cut at 10 and 22. The first read ends inside the header,
                // the second inside the body, and the third holds the last body characters and the
                // checksum. With validation on, a wrongly joined frame would get "!????".
                acl.Send(frame.Substring(0, 10));
                System.Threading.Thread.Sleep(300);
                acl.Send(frame.Substring(10, 12));
                System.Threading.Thread.Sleep(300);
                acl.Send(frame.Substring(22));
                Assert.Equal("!0001", acl.TakeText("!", 10));
            }
        }

        [Fact]
        public void J019_2_RoutedOrderIsAnsweredUploadOnly()
        {
            using (var acl = new DevicePlayer())
            using (var h = Start(acl))
            {
                // An order routed from the data server is not passed on; the module answers with a
                // Success status that refers to it.
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1\rO|1|S1||^^^T1\rL|1|N\r") };
                h.SendFromDataServer(AclUid, order);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
                Assert.Equal("Instrument set to Upload Only", status.Message);
            }
        }
    }
}
