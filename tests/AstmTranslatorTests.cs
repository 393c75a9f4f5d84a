/*
 * AstmPart runs one translator built on xAstmTranslatorBase inside an EngineHarness, while a
 * DevicePlayer acts as the analyser over E1381 framing. Its helpers build records, route orders to
 * the part as the data server, send results or queries from the device, and read what the host
 * sends back. Refused drives the device side frame by frame to turn a message down. Status checks
 * the xwmStatus the data server receives, and those must be consumed in the order the part sends
 * them. The test classes cover each device's result mapping, its query answers and its behaviour
 * after refusals and link drops.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.AstmPart;

namespace prineTia.Tests
{
    /// <summary>A part on xAstmTranslatorBase, run by the engine, with the analyser played over E1381.</summary>
    internal sealed class AstmPart : IDisposable
    {
        /// <summary>
        /// Identifies the module to SendFromDataServer and Translator, and is the uid the module is
        /// started with.
        /// </summary>
        public readonly Guid Uid = Guid.NewGuid();
        /// <summary>
        /// Created before H.Start runs, so its Port is ready for the module's configuration.
        /// </summary>
        public readonly DevicePlayer Dev = new DevicePlayer();
        public readonly EngineHarness H = new EngineHarness();

        /// <summary>type_: "Namespace.Class" under prineTia.Translator (the assembly is the namespace).</summary>
        public AstmPart(string type_, params string[] lines_)
        {
            // "Ruby.Ruby" gives the assembly "prineTia.Translator.Ruby" and the type
            // "prineTia.Translator.Ruby.Ruby".
            string ns = "prineTia.Translator." + type_.Split('.')[0];
            H.Start(EngineHarness.Module(Uid, "astm", $"prineTia.Translator.{type_}, {ns}", Dev.Port, lines_));
        }

        /// <summary>A record: its type, then (field number, text) pairs.</summary>
        public static string R(string type_, params (int, string)[] fields_)
        {
            // The field count is the highest field number given, so at least one pair is needed:
            // Max over an empty sequence throws. For example, R("O", (2, "1"), (5, "X")) fills
            // {"O", "1", "", "", "X"} and gives "O|1|||X\r".
            var f = Enumerable.Repeat(string.Empty, fields_.Max(x => x.Item1)).ToArray();
            f[0] = type_;
            foreach (var x in fields_)
                f[x.Item1 - 1] = x.Item2;
            return string.Join("|", f) + "\r";
        }

        public const string H1 = "H|\\^&\r";

        /// <summary>An order as the DS routes it: one patient (Jane Doe, physician Smith), one order.</summary>
        public static string Ord(string pid_, string acc_, string tests_, string type_ = "", string name_ = "DOE^JANE", string lab_ = "", string orderPhy_ = "^DR^WHO") =>
            H1 + R("P", (2, "1"), (3, pid_), (4, lab_), (6, name_), (8, "19800101"), (9, "F"), (14, "^SMITH^JOHN"), (15, "V1")) +
            R("O", (2, "1"), (3, acc_), (5, tests_), (6, "R"), (16, type_), (17, orderPhy_)) + L1;
        public const string L1 = "L|1|N\r";

        /// <summary>The device sends a message; the results the DS gets next.</summary>
        public xAstmStorage Result(string astm_)
        {
            Astm1381Device.Send(Dev, astm_);
            return Astm.Of(H.WaitFor<xwmResults>());
        }

        /// <summary>The DS routes an ASTM order to the part; its message uid.</summary>
        public Guid Order(string astm_)
        {
            var o = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(astm_) };
            H.SendFromDataServer(Uid, o);
            // Gives the part time to take the order before the test goes on to query or wait.
            Thread.Sleep(500);
            return o.MessageUid;
        }

        /// <summary>The device sends a query; the message the host answers with.</summary>
        public xAstmStorage Query(string astm_) => Parse(QueryText(astm_));

        public string QueryText(string astm_)
        {
            Astm1381Device.Send(Dev, astm_);
            return Astm1381Device.Receive(Dev);
        }

        /// <summary>The message the host sends next.</summary>
        public xAstmStorage Received() => Parse(Astm1381Device.Receive(Dev));

        /// <summary>The device takes the host's next message but NAKs its frame with the terminator until the host gives up; the message's text.</summary>
        public string Refused()
        {
            // Waits for byte 5 (ENQ) and answers with 6 (ACK) to accept the transfer.
            Assert.Equal(5, Dev.TakeUntil(5, 30).Last());
            Dev.Send(new byte[] { 6 });
            var text = new StringBuilder();
            // Reads frames, each up to LF, until the next byte waiting is 4 (EOT), which marks the
            // host giving up.
            for (bool last = false; Dev.WaitForBytes(1, 30).FirstOrDefault() != 4; )
            {
                var chunk = Dev.TakeUntil(10, 30);
                int stx = Array.IndexOf(chunk, (byte)2);
                // Skips STX and the frame number, and drops the five bytes after the text: the end
                // mark, two checksum characters, CR and LF.
                string frame = Encoding.ASCII.GetString(chunk, stx + 2, chunk.Length - stx - 7);
                // Text is kept only until the first frame holding the terminator, so the resent
                // copies of that frame are not added again.
                if (!last)
                    text.Append(frame);
                // A leading CR is added so that an "L|" record at the very start of a frame is
                // found as well.
                last = ("\r" + frame).Contains("\rL|");
                // Frames before the terminator get ACK. The terminator frame and every resend of
                // it get 0x15 (NAK).
                Dev.Send(new byte[] { (byte)(last ? 0x15 : 6) });
            }
            // Takes the EOT that ended the loop, so it is not left unread for the next exchange.
            Dev.TakeUntil(4);
            return text.ToString();
        }

        private static xAstmStorage Parse(string text_)
        {
            var s = new xAstmStorage();
            Assert.True(s.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(text_))));
            return s;
        }

        public xwmStatus Status(Guid order_, kvStatusCode code_)
        {
            // Takes the next status the data server got. A test must check statuses in the order
            // the part reports them.
            var st = H.WaitFor<xwmStatus>();
            Assert.Equal(order_, st.RefMessageUid);
            Assert.Equal(code_, st.StatusCode);
            return st;
        }

        public void Dispose()
        {
            // The engine is stopped before the device player is disposed.
            H.Dispose();
            Dev.Dispose();
        }
    }

    /// <summary>013 ID NOW, 017 SelneDor, 032 TeldeTra: results on unchanged.</summary>
    public class AstmPassThroughTests
    {
        [Theory]
        [InlineData("J013.1", "IDNOW.IDNOW")]
        [InlineData("J017.1", "SelneDor.SelneDor")]
        [InlineData("J032.1", "TeldeTra.TeldeTra")]
        [InlineData("J016.2", "ErbaXL400.ErbaXL400")]
        [InlineData("J083.2", "ToshoAIA.ToshoAIA")]
        public void ResultsAreForwardedUnchanged(string job_, string type_)
        {
            using (var a = new AstmPart(type_))
            {
                // fields and records the model does not hold, escapes and a date as the device writes them
                string msg = "H|\\^&|||IDNOW^1.0\rP|1|PAT13||||||19800101\rO|1|ACC13||^^^FLUAB|R\rR|1|^^^FLUA|NEG||NEG|N|NAT|F|NORM\rM|1|CURVE|1^2^3\r" +
                    "R|2|^^^GLU|98|mg^SI|70-110|N||F\rR|3|^^^CRP|a&S&b|mg/L|<5|N||F||||20240315101112+0100\rL|1|N\r";
                string second = "H|\\^&|||IDNOW^1.0\rP|1|PAT14\rO|1|ACC14||^^^FLUAB|R\rR|1|^^^FLUB|POS|||A||F\rL|1|N\r";
                // Both messages go in one E1381 transfer, but each must arrive as its own results,
                // text for text.
                Astm1381Device.Send(a.Dev, msg + second); // two messages in one transfer
                Assert.Equal(msg, PacketEncoding.GetString(a.H.WaitFor<xwmResults>().BinaryBlob));
                Assert.Equal(second, PacketEncoding.GetString(a.H.WaitFor<xwmResults>().BinaryBlob));
            }
        }
    }

    /// <summary>007 CELL-DYN Ruby.</summary>
    public class RubyTests
    {
        /// <summary>
        /// Two O records for the same specimen, with PLT under the second one. The part is expected
        /// to gather all three results under the first order and leave the second empty.
        /// </summary>
        public static string Res(string type_) => H1 + R("P", (2, "1"), (3, "PID7")) + R("O", (2, "1"), (3, "SPEC7"), (5, "CBC"), (16, type_)) +
            R("R", (2, "1"), (3, "^^^1^WBC^x^WBC"), (4, "7.5")) + R("R", (2, "2"), (3, "^^^2^RBC^x^RBC"), (4, "4.5")) +
            R("O", (2, "2"), (3, "SPEC7"), (5, "CBC"), (16, type_)) + R("R", (2, "1"), (3, "^^^3^PLT^x^PLT"), (4, "250")) + L1;
        /// <summary>
        /// Long patient and physician names show how the part shortens them in its answer.
        /// </summary>
        public static readonly string Order = Ord("PID7", "ACC7", "^^^CBC", "BLD", "LOVELACE-BYRON-KING^AUGUSTA ADA", "LAB7").Replace("^SMITH^JOHN", "^SMITHSONIAN-WARDEN^JONATHAN");

        [Fact]
        public void J007_1_PatientAndWholeBloodQcResultsAreForwarded()
        {
            using (var a = new AstmPart("Ruby.Ruby"))
            {
                var os = a.Result(Res("Patient^Human")).Header.Patients[0].Orders;
                var o = os[0];
                Assert.Equal("CBC", o.f05_TestIds[0].c04_TestCode);
                Assert.Equal(new[] { "WBC", "RBC", "PLT" }, o.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                Assert.Empty(os[1].Results);
                Assert.Equal("4.5", o.Results[1].f04_ResulValues[0]);
                Assert.Equal("Whole Blood", a.Result(Res("QC^Whole Blood")).Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource);
            }
        }

        [Fact]
        public void J007_2_QueryIsAnsweredInRubyForm_AndARejectionReported()
        {
            using (var a = new AstmPart("Ruby.Ruby"))
            {
                var uid = a.Order(Order);
                var p = a.Query(H1 + R("Q", (2, "1"), (3, "^ACC7"), (5, "^^^ALL")) + L1).Header.Patients[0];
                a.Status(uid, kvStatusCode.COMPLETE);
                // The expected name is the last name, a comma and a space, then the first word of
                // the first name, 28 characters in all.
                Assert.Equal("LOVELACE-BYRON-KING, AUGUSTA", p.f06_Patient.c01_LastName);
                // The expected physician text is 22 characters: the last name, a comma, and the
                // start of the first name.
                Assert.Equal("SMITHSONIAN-WARDEN,JON", p.f14_Physicians[0].c01_ID);
                Assert.Equal("", p.f03_PracticeId);
                Assert.Equal("CBC", p.Orders[0].f05_TestIds[0].c04_TestCode);
                Assert.Equal(new[] { "0", "0" }, p.Orders[0].f05_TestIds[0].ExtraComps);
                Assert.Equal("Patient", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);

                // The device answers with a comment record E01 and an order whose field 26 is "X".
                // The order's status becomes Failure, with the comment as "code - text".
                Astm1381Device.Send(a.Dev, H1 + "C|1|I|E01^Unknown test|G\r" + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC7"), (26, "X")) + L1);
                Assert.Contains("E01 - Unknown test", a.Status(uid, kvStatusCode.Failure).Message);
            }
        }
    }

    /// <summary>011 DxH800: '!' components, '~' escapes.</summary>
    public class DxH800Tests
    {
        /// <summary>
        /// '!' is the component delimiter and '~' the escape, with '\' still the repeat.
        /// </summary>
        const string Hd = "H|\\!~\r";

        [Fact]
        public void J011_1_QueryIsAnsweredWithTheBufferedOrderInDxH800Form()
        {
            using (var a = new AstmPart("DxH800.DxH800"))
            {
                var uid = a.Order(Ord("PID11", "ACC11", "^^^CBC", "BLD^ARM"));
                var s = a.Query(Hd + R("Q", (2, "1"), (3, "!ACC11"), (5, "!!!ALL")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                // The buffered order went out with the first answer, so the same query now gets
                // only a header and terminator.
                Assert.Equal(H1 + L1, a.QueryText(Hd + R("Q", (2, "1"), (3, "!ACC11"), (5, "!!!ALL")) + L1)); // no order left
                Assert.Equal('!', s.ComponentDelimiter);
                Assert.Equal("LIS2-2A", s.Header.f13_Version);
                var p = s.Header.Patients[0];
                Assert.Equal("DOE", p.f06_Patient.c01_LastName);
                Assert.Empty(p.f14_Physicians);
                Assert.Equal("N", p.Orders[0].f12_ActionCode);
                Assert.Equal("Whole blood", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
                Assert.Equal("", p.Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource);
            }
        }

        [Fact]
        public void J011_2_ResultsAreGatheredUnderOneOrder()
        {
            using (var a = new AstmPart("DxH800.DxH800"))
            {
                // The first O carries three specimen components and action code Q. The DIFF
                // results under the second O are expected to move under the first.
                var p = a.Result(Hd + R("P", (2, "1")) + R("O", (2, "1"), (3, "LAB11!LEVEL 1!TUBE7"), (5, "!!!CBC"), (12, "Q")) + R("R", (2, "1"), (3, "!!!WBC"), (4, "7.5"), (7, "N")) +
                                 R("O", (2, "2"), (3, "LAB11"), (5, "!!!DIFF")) + R("R", (2, "1"), (3, "!!!NE"), (4, "60"), (7, "H")) + R("R", (2, "2"), (3, "!!!LY"), (4, "30")) + L1).Header.Patients[0];
                var o = p.Orders;
                Assert.Equal(new[] { "WBC", "NE", "LY" }, o[0].Results.Select(r => r.f03_TestIds[0].c04_TestCode));
                Assert.Equal("H", o[0].Results[1].f06_ReferenceRanges[0].c01_Hi);
                // LY had no flag in field 7, so no reference range entry is made.
                Assert.Empty(o[0].Results[2].f06_ReferenceRanges); // no flag
                Assert.Empty(o[1].Results);
                // The lab id and the specimen reference come from the first and third components
                // of the first order's specimen field.
                Assert.Equal(("10", "LAB11", "TUBE7"), (p.f36x_PatientType, p.f04_LabId, p.f24_SpecimenRefNr));
                Assert.EndsWith("LAB11", Assert.Single(o[0].f03_SpecimenIds));
            }
        }
    }

    /// <summary>012 Cepheid GeneXpert.</summary>
    public class CepheidTests
    {
        [Fact]
        public void J012_1_QueryIsAnsweredWithOneOrderPerTest_OfTheSampleAskedFor()
        {
            using (var a = new AstmPart("Cepheid.Cepheid"))
            {
                // The patient id of this order equals the sample asked for below. The answer must
                // match on the order's sample id, not on the patient id.
                a.Order(H1 + R("P", (2, "1"), (3, "ACC12")) + R("O", (2, "1"), (3, "OTHER12"), (5, "^^^HIV")) + L1); // a patient id that is the sample id asked for
                // '\' repeats the test field, so this one order holds FLU and RSV, and the answer
                // has one order per test.
                var uid = a.Order(H1 + R("P", (2, "1"), (3, "PID12")) + R("O", (2, "1"), (3, "ACC12"), (5, "^^^FLU\\^^^RSV")) + L1);
                var s = a.Query("H|\\^&|||GeneXpert\r" + R("Q", (2, "1"), (3, "^ACC12"), (5, "^^^ALL")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Equal("GeneXpert", s.Header.f10_ReceiverID.c01_c1);
                var p = s.Header.Patients[0];
                Assert.Equal("PID12", p.f03_PracticeId);
                Assert.Equal(new[] { "FLU", "RSV" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.All(p.Orders, o => Assert.Equal(("ACC12", "A", "ORH", "Q"), (o.f03_SpecimenIds[0], o.f12_ActionCode, o.f16_SpecimenDescriptor.c01_SpecimenType, o.f26_RecordType)));
                Assert.Equal("N", s.Terminator.f03_TerminationCode);
            }
        }

        [Fact]
        public void J012_2_RepeatedTestCodesAreMadeUnique()
        {
            using (var a = new AstmPart("Cepheid.Cepheid"))
            {
                var o = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC12")) + R("R", (2, "1"), (3, "^^^FLU^"), (4, "NEG")) +
                                 R("R", (2, "2"), (3, "^^^FLU^"), (4, "POS")) + R("R", (2, "3"), (3, "^^^RSV"), (4, "NEG")) + L1).Header.Patients[0].Orders[0];
                // Two results with the same code FLU are numbered FLU1 and FLU2 in order of
                // arrival. RSV appears once and is left as it is.
                Assert.Equal(new[] { "FLU1", "FLU2", "RSV" }, o.Results.Select(r => r.f03_TestIds[0].c04_TestCode));
            }
        }
    }

    /// <summary>016 Erba XL400: 1024-character frames, records running on.</summary>
    public class ErbaXL400Tests
    {
        [Fact]
        public void J016_1_QueryIsAnsweredInXL400FormInOneFrame()
        {
            using (var a = new AstmPart("ErbaXL400.ErbaXL400"))
            {
                var uid = a.Order(Ord("PID16", "ACC16", "^^^GLU", "SRM"));
                // The exchange is driven by hand to check that the whole answer fits in one frame:
                // ENQ, ACK, a single frame up to LF, ACK, then EOT at once.
                Astm1381Device.Send(a.Dev, H1 + R("Q", (2, "1"), (3, "^ACC16")) + L1);
                Assert.Equal(5, a.Dev.TakeUntil(5).Last());
                a.Dev.Send(new byte[] { 6 });
                string frame = Encoding.ASCII.GetString(a.Dev.TakeUntil(10));
                a.Dev.Send(new byte[] { 6 });
                Assert.Equal(4, a.Dev.TakeUntil(4).Last());
                a.Status(uid, kvStatusCode.COMPLETE);
                // The frame begins with STX and frame number 1, and the answer header uses '`' as
                // its repeat delimiter.
                Assert.StartsWith("\x02" + "1H|`^&||||||||||P|1384-97|", frame);
                Assert.Contains("\rP|1|PID16|||DOE^JANE||19800101|F\rO|1|ACC16||^^^GLU|R||||||||||Serum|^DR^WHO\rL|1|N\r\x03", frame);
            }
        }
    }

    /// <summary>021 Abaxis.</summary>
    public class AbaxisAstmTests
    {
        [Fact]
        public void J021_1_TestCodesAreTrimmed_RangesKept()
        {
            using (var a = new AstmPart("AbaxisAstm.AbaxisAstm"))
            {
                // The test codes carry a unit after a space, and the first value carries a '*' and
                // a trailing blank. The specimen id is expected from the patient's field 3,
                // "PR21", not from the order's "X".
                Astm1381Device.Send(a.Dev, H1 + R("P", (2, "1"), (3, "PR21")) + R("O", (2, "1"), (3, "X"), (5, "^^^CHEM")) + R("R", (2, "1"), (3, "^^^GLU mg/dL"), (4, "*98 "), (6, "70-110"), (9, "R")) +
                    R("R", (2, "2"), (3, "^^^CRP mg/L"), (4, "3"), (6, "<5")) + L1);
                var results = a.H.WaitFor<xwmResults>();
                string text = PacketEncoding.GetString(results.BinaryBlob);
                // The range fields must stay in the forwarded text exactly as sent.
                Assert.Contains("|70-110|", text);
                Assert.Contains("|<5|", text);
                var o = Astm.Of(results).Header.Patients[0].Orders[0];
                Assert.Equal("PR21", o.f03_SpecimenIds[0]);
                // The unit is cut from the code, the value is trimmed to "98", and status "R" is
                // reported as "F".
                Assert.Equal(("GLU", "98", "F"), (o.Results[0].f03_TestIds[0].c04_TestCode, o.Results[0].f04_ResulValues[0], o.Results[0].f09_ResultStatus));
            }
        }
    }

    /// <summary>025 Sysmex CA-6xx: the query names rack, position and sample.</summary>
    public class SysmexCA6XXTests
    {
        [Fact]
        public void J025_1_QueryIsAnsweredInCA600Form()
        {
            using (var a = new AstmPart("SysmexCA6XX.SysmexCA6XX"))
            {
                var uid = a.Order(Ord("PID25", "ACC25", "^^^PT\\^^^APTT", "BLD", orderPhy_: "^SMITHSONIAN^JONATHAN"));
                // The query range has four components: rack, position, sample and one more. The
                // answer echoes all four as the specimen components.
                var s = a.Query(H1 + R("Q", (2, "1"), (3, "RACK1^02^ACC25^B")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Equal("CA-600", s.Header.f10_ReceiverID.c01_c1);
                var p = s.Header.Patients[0];
                Assert.Equal("", p.f03_PracticeId);
                Assert.Equal(new[] { "RACK1", "02", "ACC25", "B" }, p.Orders[0].f03_SpecimenIds);
                Assert.Equal(new[] { "", "100" }, p.Orders[0].f05_TestIds[1].ExtraComps);
                // The expected physician text is 16 characters: the last name, a blank, and the
                // start of the first name.
                Assert.Equal("SMITHSONIAN JONA", p.Orders[0].f17_OrderingPhysician[0].c01_ID);
                Assert.Equal("N", p.Orders[0].f12_ActionCode);
            }
        }

        [Fact]
        public void J025_2_TheSampleIdBecomesTheSpecimenId()
        {
            using (var a = new AstmPart("SysmexCA6XX.SysmexCA6XX"))
            {
                // The sample id is the third component of O field 4, with its blanks trimmed. It
                // replaces the empty field 3.
                var o = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (4, "R1^P1^  ACC25 "), (5, "^^^PT")) + R("R", (2, "1"), (3, "^^^PT"), (4, "12.5")) + L1).Header.Patients[0].Orders[0];
                Assert.Equal(new[] { "ACC25" }, o.f03_SpecimenIds);
            }
        }
    }

    /// <summary>057 Elite.</summary>
    public class EliteTests
    {
        [Fact]
        public void J057_1_QueryIsAnsweredWithTheOrderAndOneOrderPerTest()
        {
            using (var a = new AstmPart("Elite.Elite"))
            {
                var uid = a.Order(Ord("PID57", "ACC57", "^^^GLU\\^^^NA"));
                var p = a.Query(H1 + R("Q", (2, "1"), (3, "^ACC57")) + L1).Header.Patients[0];
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Equal("PID57", p.f03_PracticeId);
                // The first answer order holds both tests, and then one order follows for each
                // test, giving test counts 2, 1 and 1.
                Assert.Equal(new[] { 2, 1, 1 }, p.Orders.Select(o => o.f05_TestIds.Count));
                Assert.Equal(new[] { "GLU", "NA" }, p.Orders.Skip(1).Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.All(p.Orders.Skip(1), o => Assert.Equal(("ACC57", "O", "DR,WHO"), (o.f03_SpecimenIds[0], o.f26_RecordType, o.f17_OrderingPhysician[0].c01_ID)));
            }
        }

        [Fact]
        public void J057_2_UnitsAreAddedToTestCodes()
        {
            using (var a = new AstmPart("Elite.Elite"))
            {
                var p = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC57")) + R("R", (2, "1"), (3, "^^^GLU"), (4, "98"), (5, "mg/dL")) + R("R", (2, "2"), (3, "^^^NA"), (4, "140")) +
                                 R("O", (2, "2"), (12, "Q")) + L1).Header.Patients[0];
                Assert.Equal("00", p.f36x_PatientType);
                // A unit in field 5 is appended to the code with '-'. NA has no unit and keeps its
                // plain code.
                Assert.Equal(new[] { "GLU-mg/dL", "NA" }, p.Orders[0].Results.Select(r => r.f03_TestIds[0].c04_TestCode));
            }
        }
    }

    /// <summary>066 Indiko.</summary>
    public class IndikoTests
    {
        [Fact]
        public void J066_1_OrdersAreSentInIndikoForm_AgainAfterALinkDrop_AndAnUnknownQueryGetsI()
        {
            // With download_type Auto the part sends an order as soon as it gets it, without
            // waiting for a query.
            using (var a = new AstmPart("Indiko.Indiko", "param.download_type = Auto"))
            {
                var uid = a.Order(Ord("PID66", "ACC66", "^^^GLU", "PLA", "LOVELACE-BYRON-KING^AUGUSTA ADA", "LAB66").Replace("^SMITH^JOHN", "^SMITHSONIAN-WARDEN^JONATHAN"));
                a.Dev.TakeUntil(5);
                a.Dev.Send(new byte[] { 6 });
                a.Dev.TakeUntil(10);
                // The link drops after ENQ, ACK and a single frame, and the full order must come
                // again on the next transfer.
                a.Dev.Drop(); // in the middle of the order: it goes out whole on the next link
                var p = a.Received().Header.Patients[0];
                a.Status(uid, kvStatusCode.COMPLETE);
                // Both the name and the location are cut to 24 characters. The lab field is sent
                // as the practice id.
                Assert.Equal(("LAB66", "", "LOVELACE-BYRON-KING, AUG", "SMITHSONIAN-WARDEN,JONAT"), (p.f03_PracticeId, p.f04_LabId, p.f06_Patient.c01_LastName, p.f26_Location));
                Assert.Equal(("2", "Q", "N"), (p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType, p.Orders[0].f26_RecordType, p.Orders[0].f12_ActionCode));

                // A query that matches no buffered order gets no patient, and the terminator code
                // is "I".
                var s = a.Query(H1 + R("Q", (2, "1"), (3, "^NOPE")) + L1);
                Assert.Empty(s.Header.Patients);
                Assert.Equal("I", s.Terminator.f03_TerminationCode);
            }
        }

        [Fact]
        public void J066_2_ResultsAreReducedAndTheSampleTypeMapped()
        {
            using (var a = new AstmPart("Indiko.Indiko"))
            {
                // Sample type "1" under the first O is expected to become "SRM". The K result
                // under the second O joins the first order.
                var os = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC66"), (16, "1")) + R("R", (2, "1"), (3, "^^^GLU"), (4, "98"), (5, "mg/dL"), (7, "H"), (9, "F")) +
                                 R("R", (2, "2"), (3, "^^^NA"), (4, "140"), (7, "A")) + R("O", (2, "2"), (3, "ACC66")) + R("R", (2, "1"), (3, "^^^K"), (4, "4.1")) + L1).Header.Patients[0].Orders;
                var o = os[0];
                Assert.Equal("SRM", o.f16_SpecimenDescriptor.c01_SpecimenType);
                Assert.Equal(new[] { "H" }, o.Results[0].f07_ResultAbnormal);
                // Only the H flag is kept: the A flag and the missing flag both become an empty
                // string.
                Assert.Equal(new[] { "", "" }, o.Results.Skip(1).Select(r => r.f07_ResultAbnormal.Single()));
                Assert.Empty(os[1].Results);
                Assert.Equal("", o.Results[0].f09_ResultStatus);
            }
        }
    }

    /// <summary>083 Tosoh AIA.</summary>
    public class ToshoAIATests
    {
        [Fact]
        public void J083_1_QueryIsAnsweredInAIAForm()
        {
            using (var a = new AstmPart("ToshoAIA.ToshoAIA"))
            {
                // The last name is 18 characters and is expected back cut to 16.
                var uid = a.Order(Ord("PID83", "ACC83", "^^^TSH", "SRM", name_: "VERYLONGLASTNAMEXX^JANE"));
                string text = a.QueryText(H1 + R("Q", (2, "1"), (3, "^ACC83")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Equal(H1 + L1, a.QueryText(H1 + R("Q", (2, "1"), (3, "^ACC83")) + L1)); // no order left
                // The answer uses '!' and '~' even though the query came with '^'.
                Assert.StartsWith("H|\\!~||||||||||P|LIS2-2A\rP|1|PID83|||VERYLONGLASTNAME!JANE||19800101|F\rO|1|ACC83||!!!TSH|R||||||N|", text);
            }
        }
    }

    /// <summary>085 Vitros (LIS2-A).</summary>
    public class VitrosX600Tests
    {
        [Fact]
        public void J085_1_QueryIsAnsweredInVitrosCodes()
        {
            using (var a = new AstmPart("VitrosX600.VitrosX600"))
            {
                // A second O record with LIP is added just before the terminator, so the order
                // holds two O records.
                var uid = a.Order(Ord("PID85", "ACC85", "^^^GLU\\^^^NA", "SRM").Replace(L1, R("O", (2, "2"), (3, "ACC85"), (5, "^^^LIP"), (16, "SRM")) + L1));
                string text = a.QueryText(H1 + R("Q", (2, "1"), (3, "^ACC85")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                // The tests appear in Vitros form, and the specimen type SRM is written as "5".
                Assert.Contains("\rP|1|PID85|||DOE^JANE||19800101|F|||||^SMITH^JOHN|V1\rO|1|ACC85||^^^1.0+GLU+1.0\\NA+1.0|R||||||||||5|", text);
                Assert.Contains("\rO|2|ACC85||^^^1.0+LIP+1.0|", text);
                // Nothing more arrives within the wait, so the answer was not sent a second time.
                Assert.Empty(a.Dev.WaitForBytes(1, 2)); // sent once
            }
        }

        [Fact]
        public void J085_2_TestCodesAreRestored()
        {
            using (var a = new AstmPart("VitrosX600.VitrosX600"))
            {
                // "1.0+GLU+1.0" is expected back as "GLU", and status "P" as "F".
                var r = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC85")) + R("R", (2, "1"), (3, "^^^1.0+GLU+1.0"), (4, "98"), (9, "P")) + L1).Header.Patients[0].Orders[0].Results[0];
                Assert.Equal(("GLU", "F"), (r.f03_TestIds[0].c04_TestCode, r.f09_ResultStatus));
            }
        }
    }

    /// <summary>086 V-Twin.</summary>
    public class VTwinTests
    {
        [Fact]
        public void J086_1_QueryIsAnsweredWithTheReducedOrder()
        {
            using (var a = new AstmPart("VTwin.VTwin"))
            {
                var uid = a.Order(Ord("PID86", "ACC86", "^^^THC", "URN"));
                var s = a.Query(H1 + R("Q", (2, "1"), (3, "^ACC86")) + L1);
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Equal(("2.2", "LIS2-A", "F"), (s.Header.f09_SenderCharacteristics, s.Header.f13_Version, s.Terminator.f03_TerminationCode));
                var p = s.Header.Patients[0];
                // First and last name are expected joined in one component, with the first name
                // empty and no visit id.
                Assert.Equal(("JANE DOE", "", ""), (p.f06_Patient.c01_LastName, p.f06_Patient.c02_FirstName, p.f15_VisitId));
                Assert.Empty(p.f14_Physicians);
                Assert.Equal(("Urine", "O"), (p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType, p.Orders[0].f26_RecordType));
            }
        }

        [Fact]
        public void J086_2_TheSpecimenIdOrTheValueIsSet()
        {
            using (var a = new AstmPart("VTwin.VTwin"))
            {
                // With O field 4 empty, field 3 gives the specimen id and the value takes the
                // second component, "NEG".
                var o = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC86")) + R("R", (2, "1"), (3, "^^^THC"), (4, "0.052^NEG")) + L1).Header.Patients[0].Orders[0];
                Assert.Equal(("ACC86", "NEG"), (o.f03_SpecimenIds[0], o.Results[0].f04_ResulValues[0]));
                // With O field 4 set, that field becomes the specimen id and the value takes the
                // first component, "0.052".
                o = a.Result(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, "ACC86"), (4, "SPEC9")) + R("R", (2, "1"), (3, "^^^THC"), (4, "0.052^NEG")) + L1).Header.Patients[0].Orders[0];
                Assert.Equal(("SPEC9", "0.052"), (o.f03_SpecimenIds[0], o.Results[0].f04_ResulValues[0]));
            }
        }
    }

    /// <summary>The branches of xAstmTranslatorBase the jobs rest on.</summary>
    public class AstmTranslatorBaseTests
    {
        [Fact]
        public void AQueryThatMatchesNothingGetsThePartsEmptyAnswer()
        {
            using (var a = new AstmPart("Ruby.Ruby"))
                Assert.Equal(H1 + "L|1|T\r", a.QueryText(H1 + R("Q", (2, "1"), (3, "^NOPE")) + L1));
        }

        [Fact]
        public void AQueryForAllIsAnsweredWithEveryBufferedOrder()
        {
            using (var a = new AstmPart("VitrosX600.VitrosX600"))
            {
                // Two orders, ACC1 and ACC2, each routed as its own message. Their statuses are
                // checked in the same order below.
                var uids = new[] { "ACC1", "ACC2" }.Select(id => a.Order(H1 + R("P", (2, "1")) + R("O", (2, "1"), (3, id), (5, "^^^GLU")) + L1)).ToList();
                Assert.Equal("ACC1", a.Query(H1 + R("Q", (2, "1"), (3, "^ALL")) + L1).Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
                // The second buffered order follows as a separate message after the answer to the
                // query.
                Assert.Equal("ACC2", a.Received().Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
                a.Status(uids[0], kvStatusCode.COMPLETE);
                a.Status(uids[1], kvStatusCode.COMPLETE);
            }
        }

        [Fact]
        public void AResultThePartDropsDoesNotReachTheDataServer()
        {
            using (var a = new AstmPart("Ruby.Ruby"))
            {
                // The part drops this QC^Commercial result, so the next xwmResults must be the
                // patient one sent after it.
                Astm1381Device.Send(a.Dev, RubyTests.Res("QC^Commercial"));
                Assert.Equal("Patient", a.Result(RubyTests.Res("Patient^Human")).Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
            }
        }

        [Theory]
        [InlineData("Ruby.Ruby", "^ACC")]
        [InlineData("DxH800.DxH800", "!ACC")]
        [InlineData("Cepheid.Cepheid", "^ACC")]
        [InlineData("ErbaXL400.ErbaXL400", "^ACC")]
        [InlineData("SysmexCA6XX.SysmexCA6XX", "R1^02^ACC^B")]
        [InlineData("Indiko.Indiko", "^ACC")]
        [InlineData("VitrosX600.VitrosX600", "^ACC")]
        [InlineData("VTwin.VTwin", "^ACC")]
        public void AnOrderRefusedAndAskedForAgainIsSentTheSame(string type_, string range_)
        {
            using (var a = new AstmPart(type_))
            {
                var uid = a.Order(Ord("PID", "ACC", "^^^GLU\\^^^NA\\^^^LIP", "BLD", "LOVELACE^ADA"));
                // A range starting with '!' needs the DxH800 header, so the query is parsed with
                // '!' components.
                string query = (range_[0] == '!' ? "H|\\!~\r" : H1) + R("Q", (2, "1"), (3, range_)) + L1;
                Astm1381Device.Send(a.Dev, query);
                string refused = a.Refused();
                // Once the host gives up, the order is reported NotAcknowledged but stays buffered
                // for the next query.
                a.Status(uid, kvStatusCode.NotAcknowledged);
                string again = a.QueryText(query);
                a.Status(uid, kvStatusCode.COMPLETE);
                Assert.Contains("GLU", refused);
                // The refused text and the text sent again must match once every run of 14 digits
                // is removed from both.
                Assert.Equal(Regex.Replace(refused, @"\d{14}", ""), Regex.Replace(again, @"\d{14}", ""));
            }
        }

        [Fact]
        public void AnOrderTheDeviceRefusesIsReported_AndKeptForAQuery()
        {
            using (var a = new AstmPart("Elite.Elite", "param.download_type = Auto"))
            {
                var uid = a.Order(Ord("PID57", "ACC57", "^^^GLU"));
                Assert.Equal(5, a.Dev.TakeUntil(5).Last());
                a.Dev.Send(new byte[] { 6 });
                // Every frame is refused seven times in a row, after which the host is expected to
                // end with EOT.
                for (int i = 0; i < 7; i++)
                {
                    a.Dev.TakeUntil(10);
                    a.Dev.Send(new byte[] { 0x15 });
                }
                Assert.Equal(4, a.Dev.TakeUntil(4).Last());
                a.Status(uid, kvStatusCode.NotAcknowledged);
                // The refused order is still answered to a later query, and only then is it
                // COMPLETE.
                Assert.Equal("ACC57", a.Query(H1 + R("Q", (2, "1"), (3, "^ACC57")) + L1).Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
                a.Status(uid, kvStatusCode.COMPLETE);
            }
        }
    }
}
