/*
 * Tests of the AU400e translator, run through the engine harness and a DevicePlayer. Result and QC
 * frames sent by the device must each be acked with one ACK byte and forwarded as ASTM. A
 * sample-id request must be answered with the order queued from the data server, or with "SE" when
 * there is none, and the outcome of the download is reported as a status. Frame and the Head and
 * Test helpers build the fixed-column device text, so the column counts in each test follow from
 * their widths.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>044 AU400e: STX, two-character command, fixed columns, ETX and the XOR of the bytes after STX through ETX.</summary>
    public class AU400eTests
    {
        private static readonly Guid AuUid = Guid.NewGuid();
        private const string Type = "prineTia.Translator.AU400e.QuaritoAU400e, prineTia.Translator.AU400e";

        /// <summary>
        /// The XOR runs over the text and the ETX. For "SE" the byte is 0x53 ^ 0x45 ^ 0x03 = 0x15,
        /// and it is appended as a single character.
        /// </summary>
        public static string Frame(string text_)
        {
            var bytes = PacketEncoding.GetBytes(text_ + "\u0003");
            byte x = 0;
            foreach (byte b in bytes)
                x ^= b;
            return "\u0002" + text_ + "\u0003" + (char)x;
        }

        /// <summary>Rack 0001, cup 01, sample type, sample no 0042, then the 26-character sample id.</summary>
        private static string Head(string command_, char sampleType_, string sampleId_) => command_ + "000101" + sampleType_ + "0042" + sampleId_.PadRight(26);

        /// <summary>One test of a result frame: 3-character code, 16 columns, 9-character value, 2-character flag.</summary>
        private static string Test(string code_, string value_, string flag_) => code_ + new string(' ', 16) + value_.PadLeft(9) + flag_;

        /// <summary>
        /// download_type defaults to QueryBased, so orders wait for the device's request; the
        /// refusal test passes "UploadOnly" instead.
        /// </summary>
        private static EngineHarness Start(DevicePlayer au_, string downloadType_ = "QueryBased")
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(AuUid, "au", Type, au_.Port, "param.download_type = " + downloadType_));
            return h;
        }

        [Fact]
        public void J044_1_PatientResultFrameIsAckedAndForwarded()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                // 131 columns between the sample id and the first test; each frame ends in CR LF, two in one read
                au.Send(Frame(Head("D ", 'U', "SPEC0001") + new string(' ', 131) + Test("010", "001.50", "H ") + Test("020", "7.25", "  ")) + "\r\n" +
                        Frame(Head("D ", ' ', "SPEC0002") + new string(' ', 131) + Test("030", "3", "  ")) + "\r\n");
                // One ACK byte per frame, although both frames came in a single read.
                Assert.Equal(new byte[] { 6, 6 }, au.WaitForBytes(2));

                // Both tests of the first frame come back as two orders under one patient; the
                // second frame arrives as a separate result message.
                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal(2, p.Orders.Count);
                Assert.Equal("SPEC0001", p.Orders[0].f03_SpecimenIds[0]);
                // The 'U' sample type becomes the URN descriptor and puts a U in front of the
                // first test code.
                Assert.Equal("URN", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
                Assert.Equal("U010", p.Orders[0].Results[0].f03_TestIds[0].c04_TestCode);
                // The zero-padded "001.50" is forwarded as a number, compared here with the thread
                // culture's formatting; the comma-culture test pins it to "1.5".
                Assert.Equal(1.5.ToString(), p.Orders[0].Results[0].f04_ResulValues[0]);
                Assert.Equal("H", p.Orders[0].Results[0].f07_ResultAbnormal[0]);
                Assert.Equal("020", p.Orders[1].Results[0].f03_TestIds[0].c04_TestCode);
                Assert.Equal(7.25.ToString(), p.Orders[1].Results[0].f04_ResulValues[0]);
                Assert.Equal("", p.Orders[1].Results[0].f07_ResultAbnormal.Single()); // no flag
                Assert.Equal("SPEC0002", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders.Single().f03_SpecimenIds[0]);
            }
        }

        [Fact]
        public void J044_1_QcResultFrameIsForwardedWithItsLevel()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                // the QC tests follow 5 columns after the control id
                au.Send(Frame(Head("DQ", ' ', "CTRL1H") + "     " + Test("001", "12.0", "L ")));
                Assert.Equal(new byte[] { 6 }, au.WaitForBytes(1));

                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                // A "DQ" frame is taken as QC: it gets patient type "12", the control id as lab id
                // and the SRM descriptor, and "12.0" is forwarded as "12".
                Assert.Equal("12", p.f36x_PatientType);
                Assert.Equal("CTRL1H", p.f04_LabId);
                Assert.EndsWith("CTRL1H", p.Orders[0].f03_SpecimenIds[0]);
                Assert.Equal("SRM", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
                Assert.Equal("12", p.Orders[0].Results[0].f04_ResulValues[0]);
                Assert.Equal("L", p.Orders[0].Results[0].f07_ResultAbnormal[0]);
            }
        }

        [Fact]
        public void J044_2_SampleIdRequestIsAnsweredWithTheQueuedOrder()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT7|||Doe^Jane^Q||19800102|F\rO|1|SPEC0002||^^^001\\^^^U010\rL|1|N\r") };
                h.SendFromDataServer(AuUid, order);
                // The pause lets the routed order be queued before the device asks for it.
                Thread.Sleep(1000);
                au.Send(Frame("R 000101 0042SPEC0002"));
                // The answer repeats the request's rack, cup and sample number. It then carries
                // the sex, the patient id, the name rebuilt as "Doe,Jane Q", the birth date as
                // month/day/year, and the codes 001 and 010 in three-character columns.
                string expected = "S 000101 0042SPEC0002" + "    E" + "F" + "     " + "PAT7".PadRight(20) + "Doe,Jane Q".PadRight(20) + "01/02/1980".PadRight(20) + new string(' ', 60) + "001010";
                // ACK, then the answer; the request is trimmed to its sample id, the urine code loses its U
                Assert.Equal("\u0006" + Frame(expected), au.TakeText(Frame(expected), 10));

                // The status refers to the routed order and follows the answer sent to the device.
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.COMPLETE_NOERROR, status.StatusCode);
                Assert.Equal("Download Complete", status.Message);

                // the order is gone: the same request, in the read of the ACK, now gets SE
                au.Send("\u0006" + Frame("R 000101 0042SPEC0002"));
                Assert.Equal("\u0006" + Frame("SE"), au.TakeText(Frame("SE"), 10));
            }
        }

        [Fact]
        public void J044_1_UnreadableFramesHoldUpNothing()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                // a result and a request too short to read are ACKed and dropped
                au.Send(Frame("D 000101"));
                // Frames too short to read still get their ACK, so the device is never left
                // waiting.
                Assert.Equal("\u0006", au.TakeText("\u0006", 10));
                au.Send(Frame("R 0001"));
                Assert.Equal("\u0006", au.TakeText("\u0006", 10));
                au.Send(Frame("R 000101 0042NOSUCH"));
                // A well-formed request for an unknown id gets an ACK and then the "SE" frame.
                Assert.Equal("\u0006" + Frame("SE"), au.TakeText(Frame("SE"), 10));
                // The leading ACK acknowledges the SE; it must not hide the result frame that
                // shares its read.
                au.Send("\u0006" + Frame(Head("D ", ' ', "SPEC0003") + new string(' ', 131) + Test("030", "3", "  ")));
                Assert.Equal("SPEC0003", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
            }
        }

        [Fact]
        public void J044_1_2_ValuesAndDatesAreTheSameUnderACommaCulture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // DefaultThreadCurrentCulture applies to every thread that has not set its own
            // culture, which includes the engine's workers. It is restored in finally so that
            // later tests see the old value.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var au = new DevicePlayer())
                using (var h = Start(au))
                {
                    au.Send(Frame(Head("D ", ' ', "SPEC0004") + new string(' ', 131) + Test("020", "001.50", "  ")));
                    // German writes decimals with a comma and dates with dots, so these checks
                    // show that neither values nor dates follow the current culture.
                    Assert.Equal("1.5", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].Results[0].f04_ResulValues[0]);
                    h.SendFromDataServer(AuUid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT7|||||19800102\rO|1|SPEC0004||^^^001\rL|1|N\r") });
                    Thread.Sleep(1000);
                    au.Send(Frame("R 000101 0042SPEC0004"));
                    Assert.Contains("01/02/1980", au.TakeText("\u0003", 10));
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void J044_2_LongPracticeIdIsCutAndALongTestCodeReported()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                // The 24-character practice id and the four-character code 0021 are both too long
                // for their columns.
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PRACTICE-ID-OF-24-CHARS|||Doe^Jane^Q||19800102|F\rO|1|SPEC0005||^^^001\\^^^0021\rL|1|N\r") };
                h.SendFromDataServer(AuUid, order);
                Thread.Sleep(1000);
                au.Send(Frame("R 000101 0042SPEC0005"));
                // The practice id is cut to its 20 columns and 0021 is left out, so only 001
                // remains in the test list.
                string expected = "S 000101 0042SPEC0005" + "    E" + "F" + "     " + "PRACTICE-ID-OF-24-CH" + "Doe,Jane Q".PadRight(20) + "01/02/1980".PadRight(20) + new string(' ', 60) + "001";
                Assert.Equal("\u0006" + Frame(expected), au.TakeText(Frame(expected), 10));
                var status = h.WaitFor<xwmStatus>();
                // The left-out code turns the outcome into a WARNING that names it.
                Assert.Equal(kvStatusCode.WARNING, status.StatusCode);
                Assert.Equal("Invalid Test Code for AU400e/640: 0021", status.Message);
            }
        }

        [Fact]
        public void J044_2_NakedAnswerIsSentAgain()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au))
            {
                au.Send(Frame("R 000101 0042NOSUCH"));
                string se = Frame("SE");
                Assert.Equal("\u0006" + se, au.TakeText(se, 10));
                // A NAK (0x15) from the device makes the module send the same SE frame again, this
                // time with no ACK in front.
                au.Send("\u0015");
                Assert.Equal(se, au.TakeText(se, 10));
            }
        }

        [Fact]
        public void J044_2_OrderIsRefusedWhenUploadOnly()
        {
            using (var au = new DevicePlayer())
            using (var h = Start(au, "UploadOnly"))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rO|1|SPEC0003||^^^001\rL|1|N\r") };
                h.SendFromDataServer(AuUid, order);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                // With UploadOnly the routed order is refused straight away with this status.
                Assert.Equal(kvStatusCode.RESOURCE_DOES_NOT_ACCEPT_DATA, status.StatusCode);
            }
        }
    }
}
