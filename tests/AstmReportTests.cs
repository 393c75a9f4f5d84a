/*
 * Each test starts one translator module in an EngineHarness, pointed at a DevicePlayer port, and
 * feeds it raw device text, sometimes split across several sends. It then waits for the xwmResults
 * the module forwards and reads it back through Astm.Of, so every assertion is made on ASTM
 * fields. The CoagSense tests also read the module's replies from the device side with TakeText
 * and check ACK, REQ and END messages. They also check that the module writes an order to its
 * on-disk queue. Pauses between sends make the pieces likely to arrive as separate reads, so the
 * tests exercise how each module buffers partial input.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    internal static class Astm
    {
        /// <summary>The ASTM storage a results message carries.</summary>
        public static xAstmStorage Of(xwmResults results_)
        {
            var astm = new xAstmStorage();
            // Deserialize must succeed here, so a results blob that cannot be parsed fails the
            // test at this point instead of showing up later as a missing patient or order.
            Assert.True(astm.Deserialize(new PacketBuffer(results_.BinaryBlob)));
            return astm;
        }
    }

    /// <summary>005 EdenHXX: ';'-field lines, one message up to END_RESULT.</summary>
    public class EdenHXXTests
    {
        /// <summary>
        /// Builds 40 lines, "X;0" to "X;39", with Date, Time and Mode at indexes 2 to 4. line_ may
        /// replace any index, and a null return keeps the default. Lines are joined with CR and
        /// closed by END_RESULT. For example, a line_ that returns "Sid;S100" for 7 replaces "X;7".
        /// </summary>
        private static string Message(string mode_, Func<int, string> line_)
        {
            var lines = Enumerable.Range(0, 40).Select(i => "X;" + i).ToArray();
            lines[2] = "Date;2026-12-13";
            lines[3] = "Time;10:15:00";
            lines[4] = "Mode;" + mode_;
            for (int i = 0; i < 40; i++)
                lines[i] = line_(i) ?? lines[i];
            return string.Join("\r", lines) + "\rEND_RESULT\r";
        }

        private static string Result(int i_) => $"T{i_};{i_}.5;g/dL; ;a;b;c;d";

        [Fact]
        public void J005_1_PatientAndQcResultsAreForwarded()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "eden", "prineTia.Translator.EdenHXX.QuaritoEdenHXX, prineTia.Translator.EdenHXX", dev.Port));
                // Sid sits at index 7, Pid at 8 and Dob at 12, and results fill indexes 20 to 39.
                // That gives the 20 results checked below. Index 20 carries the flag "h", and the
                // module is expected to hand it on as "H".
                string patient = Message("Normal", i => i == 7 ? "Sid;S100" : i == 8 ? "Pid;P200" : i == 12 ? "Dob;1970-01-02" : i == 20 ? "T20;20.5;g/dL;h;a;b;c;d" : i >= 20 ? Result(i) : null);
                // an unknown mode, and a bad result line in two pieces, are not forwarded and hold nothing up
                dev.Send(Message("Other", i => null));
                Thread.Sleep(300);
                // Every result line from 20 on is "T;1", with too few fields.
                string bad = Message("Normal", i => i >= 20 ? "T;1" : null);
                // END_RESULT is at the very end, so the first 100 characters can never complete a
                // message on their own.
                dev.Send(bad.Substring(0, 100));
                Thread.Sleep(300);
                dev.Send(bad.Substring(100));
                Thread.Sleep(300);
                // sent in two pieces: the message is complete only at END_RESULT
                dev.Send(patient.Substring(0, 100));
                dev.Send(patient.Substring(100));
                var astm = Astm.Of(h.WaitFor<xwmResults>());
                var p = astm.Header.Patients[0];
                Assert.Equal("P200", p.f03_PracticeId);
                Assert.Equal(new DateTime(1970, 1, 2), p.f08_DOB);
                Assert.Equal("S100", p.Orders[0].f03_SpecimenIds[0]);
                // The report timestamp combines the Date line with the Time line.
                Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), p.Orders[0].f23_ResultsReportTimestamp);
                Assert.Equal(20, p.Orders[0].Results.Count);
                Assert.Equal("T20", p.Orders[0].Results[0].f03_TestIds[0].c04_TestCode);
                // 20.5.ToString() follows the test thread's culture, and it is compared with the
                // text the module wrote.
                Assert.Equal(20.5.ToString(), p.Orders[0].Results[0].f04_ResulValues[0]);
                Assert.Equal("H", p.Orders[0].Results[0].f07_ResultAbnormal[0]);

                // A QC message carries the lot number at index 7, the level at 10 and results at
                // 16 to 35. Index 20 is plain here, so no flag is set.
                dev.Send(Message("QC", i => i == 7 ? "LotNo;LOT9" : i == 10 ? "Level;H" : i >= 16 && i < 36 ? Result(i) : null));
                var qc = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("12", qc.f36x_PatientType);
                Assert.Equal("LOT9", qc.f04_LabId);
                // The expected specimen id joins the month and day digits of the Date line, the
                // HHmmss digits of the Time line, and the lot number.
                Assert.Equal("1213101500LOT9", qc.Orders[0].f03_SpecimenIds[0]);
                Assert.Equal("T16", qc.Orders[0].Results[0].f03_TestIds[0].c04_TestCode);
            }
        }

        [Fact]
        public void J005_1_ValuesAreTheSameUnderACommaCulture()
        {
            var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // de-DE writes decimals with a comma. Setting the default thread culture affects
            // threads that do not set their own, so the module's threads are likely to pick it up.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using (var dev = new DevicePlayer())
                using (var h = new EngineHarness())
                {
                    h.Start(EngineHarness.Module(Guid.NewGuid(), "eden", "prineTia.Translator.EdenHXX.QuaritoEdenHXX, prineTia.Translator.EdenHXX", dev.Port));
                    dev.Send(Message("Normal", i => i >= 20 ? Result(i) : null));
                    // The value must still read "20.5", with a point, under the comma culture.
                    Assert.Equal("20.5", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].Results[0].f04_ResulValues[0]);
                }
            }
            finally
            {
                // Restored in finally so the changed default culture does not leak into other
                // tests in the same process.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }
    }

    /// <summary>036 Streck ESR: a printout, sent bottom line first and reversed, ended by a "*" line.</summary>
    public class StreckESRTests
    {
        [Fact]
        public void J036_1_PrintoutResultIsForwarded()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "esr", "prineTia.Translator.StreckESR.QuaritoStreckESR, prineTia.Translator.StreckESR", dev.Port,
                    "param.run_date_format = dd/MM/yyyy", "param.run_time_format = HH:mm"));
                // The printout is built top to bottom and then reversed character by character.
                // That puts the "*" line, which ends a printout, last in what is sent.
                Func<string, string> printout = id_ => new string(("\n*\nSTRECK ESR-Auto Plus\n13/12/2026 09:41\n------\nSample ID:" + id_ + "\n\nESR mm/hr:17\n").Reverse().ToArray());
                // every printout is forwarded, one to a read or two in one
                dev.Send(printout("S555"));
                var o = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0];
                Assert.Equal("S555", o.f03_SpecimenIds[0]);
                Assert.Equal("ESR", o.Results[0].f03_TestIds[0].c04_TestCode);
                Assert.Equal("17", o.Results[0].f04_ResulValues[0]);
                // The completed time comes from the printout's date line, parsed with the
                // run_date_format and run_time_format params given to the module.
                Assert.Equal(new DateTime(2026, 12, 13, 9, 41, 0), o.Results[0].f13_CompletedTimestamp);
                Thread.Sleep(300);
                dev.Send(printout("S556"));
                Thread.Sleep(300);
                // Two whole printouts go in one send, and both must come out as separate results
                // in order.
                dev.Send(printout("S557") + printout("S558"));
                foreach (var id in new[] { "S556", "S557", "S558" })
                    Assert.Equal(id, Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
            }
        }
    }

    /// <summary>087 Waters HPLC: a printed report, one result message per sample.</summary>
    public class WatersHPLCTests
    {
        [Fact]
        public void J087_1_ReportSamplesAreForwardedOneByOne()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "hplc", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", dev.Port));
                // the report comes in two reads
                dev.Send("Printed Mon Dec 14 10:15:00 2026\r\n\tID\tName\tng/mL\r\n" +
                         "Sample Name: Smith  Sample ID: S1\r\n1\tS1\tVitD\t25.4\r\n2\tS1\tV");
                Thread.Sleep(300);
                dev.Send("itB\t\r\nSample Name: Jones  Sample ID: S2\r\n1\tS2\tVitD\t31.0\r\n");
                var first = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                // Each "Sample Name" block becomes its own results message, in report order.
                var second = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("Smith", first.f06_Patient.c01_LastName);
                Assert.Equal(new[] { "S1", "S1" }, first.Orders.Select(o => o.f03_SpecimenIds[0]));
                // The VitB row has an empty value column, and the module is expected to report it
                // as "0".
                Assert.Equal(new[] { "25.4", "0" }, first.Orders.Select(o => o.Results[0].f04_ResulValues[0]));
                Assert.Equal("ng/mL", first.Orders[0].Results[0].f05_Units);
                Assert.Equal(new DateTime(2026, 12, 14, 10, 15, 0), first.Orders[0].f23_ResultsReportTimestamp);
                Assert.Equal("Jones", second.f06_Patient.c01_LastName);
                Assert.Equal("31.0", second.Orders[0].Results[0].f04_ResulValues[0]);
            }
        }
    }

    /// <summary>031 CoagSense: the POCT1-A dialogue (HEL, DST, REQ, OBS, EOT, END).</summary>
    public class CoagsenseTests
    {
        /// <summary>
        /// The control id put in HDR is the one the module must echo in its ACK.ack_control_id.
        /// </summary>
        private static string Hdr(string id_) => $"<HDR><HDR.control_id V=\"{id_}\"/><HDR.version_id V=\"POCT1\"/></HDR>";

        [Fact]
        public void J031_1_DialogueForwardsInrAndQcResults()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "coag", "prineTia.Translator.Coagsense.QuaritoCoagsense, prineTia.Translator.Coagsense", dev.Port));
                // a first read shorter than the message type
                dev.Send("<HEL");
                Thread.Sleep(300);
                dev.Send(".R01>" + Hdr("101") + "</HEL.R01>");
                Assert.Contains("<ACK.ack_control_id V = \"101\"/>", dev.TakeText("</ACK.R01>"));
                dev.Send("<DST.R01>" + Hdr("102") + "</DST.R01>");
                // After DST the module sends an ACK and then a REQ asking for observations
                // ("ROBS"). They are read in that order.
                Assert.Contains("<ACK.ack_control_id V = \"102\"/>", dev.TakeText("</ACK.R01>"));
                Assert.Contains("<REQ.request_cd V = \"ROBS\" />", dev.TakeText("</REQ.R01>"));
                dev.Send("<OBS.R01>" + Hdr("103") +
                         "<SVC><SVC.observation_dttm V=\"2026-12-13T08:30:00\"/><PT><PT.patient_id V=\"PT77\"/>" +
                         "<OBS><OBS.observation_id V=\"INR\" DN=\"INR\"/><OBS.value V=\"2.4\" U=\"INR\"/><OBS.interpretation_cd V=\"N\"/></OBS>" +
                         "<OBS><OBS.observation_id V=\"PT\" DN=\"PT\"/><OBS.value V=\"13.2\" U=\"sec\"/><OBS.interpretation_cd V=\"N\"/></OBS>" +
                         "</PT></SVC></OBS.R01>");
                Assert.Contains("<ACK.ack_control_id V = \"103\"/>", dev.TakeText("</ACK.R01>"));
                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("PT77", p.f03_PracticeId);
                Assert.Equal("PT77", p.Orders[0].f03_SpecimenIds[0]);
                Assert.Equal("INR", p.Orders[0].Results[0].f03_TestIds[0].c04_TestCode);
                Assert.Equal("2.4", p.Orders[0].Results[0].f04_ResulValues[0]);
                Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), p.Orders[0].Results[0].f13_CompletedTimestamp);
                // Each OBS under the PT becomes its own order, with sequence numbers 1 and 2.
                Assert.Equal(new[] { 1, 2 }, p.Orders.Select(o => o.f02_SequenceNr)); // one order an observation, numbered on

                // an OBS without interpretation_cd is ACKed and holds up nothing after it
                dev.Send("<OBS.R01>" + Hdr("107") + "<SVC><PT><PT.patient_id V=\"PT78\"/><OBS><OBS.observation_id V=\"INR\" DN=\"INR\"/><OBS.value V=\"2.0\" U=\"INR\"/></OBS></PT></SVC></OBS.R01>");
                Assert.Contains("<ACK.ack_control_id V = \"107\"/>", dev.TakeText("</ACK.R01>"));
                // OBS.R02 carries a control (CTC) instead of a patient. The reagent lot number is
                // expected as the lab id.
                dev.Send("<OBS.R02>" + Hdr("104") +
                         "<SVC><SVC.observation_dttm V=\"2026-12-13T08:40:00\"/><CTC><CTC.name V=\"CTRL\"/><CTC.level_cd V=\"HIGH\"/>" +
                         "<OBS><OBS.observation_id V=\"INR\" DN=\"INR\"/><OBS.value V=\"3.1\" U=\"INR\"/><OBS.qualitative_value V=\"PASS\"/></OBS></CTC>" +
                         "<RGT><RGT.lot_number V=\"LOT42\"/></RGT></SVC></OBS.R02>");
                Assert.Contains("<ACK.ack_control_id V = \"104\"/>", dev.TakeText("</ACK.R01>"));
                // The OBS without interpretation_cd (control id 107) forwards nothing that is
                // awaited, so this next result is the one from the control message.
                var qc = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("12", qc.f36x_PatientType);
                Assert.Equal("LOT42", qc.f04_LabId);
                Assert.Equal("3.1", qc.Orders[0].Results[0].f04_ResulValues[0]);
                // a control with two observations: an order for each
                dev.Send("<OBS.R02>" + Hdr("108") + "<SVC><SVC.observation_dttm V=\"2026-12-13T08:50:00\"/><CTC><CTC.name V=\"CTRL\"/><CTC.level_cd V=\"LOW\"/>" +
                         "<OBS><OBS.observation_id V=\"INR\" DN=\"INR\"/><OBS.value V=\"1.1\" U=\"INR\"/><OBS.qualitative_value V=\"PASS\"/></OBS>" +
                         "<OBS><OBS.observation_id V=\"PT\" DN=\"PT\"/><OBS.value V=\"12.0\" U=\"sec\"/><OBS.qualitative_value V=\"PASS\"/></OBS></CTC>" +
                         "<RGT><RGT.lot_number V=\"LOT43\"/></RGT></SVC></OBS.R02>");
                Assert.Contains("<ACK.ack_control_id V = \"108\"/>", dev.TakeText("</ACK.R01>"));
                // Two observations under one control must give an order each, both found under the
                // lot number LOT43 as "name=value" text.
                Assert.Equal(new[] { "INR=1.1", "PT=12.0" }, FileImport.ByLabId(Astm.Of(h.WaitFor<xwmResults>()))["LOT43"]);

                // an order from the data server is kept in the module's order queue
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PT79\rO|1|S79||^^^INR\rL|1|N\r") };
                h.SendFromDataServer(uid, order);
                // The queue file is named after the module name "coag" and kept in the harness
                // database directory.
                string queue = System.IO.Path.Combine(h.Config.DatabaseDir, "coag-queue.db");
                // Polls up to 50 times, 200 ms apart, which is about 10 s, for the module to
                // create the queue file.
                for (int i = 0; i < 50 && !System.IO.File.Exists(queue); i++)
                    Thread.Sleep(200);
                var orders = new DiskBackedSyncList<xAstmQueueEntry>(h.Translator(uid).Log, queue);
                orders.ReadFromDisk();
                // The queue must hold exactly one entry, and it must carry the uid of the order
                // just sent.
                Assert.Equal(order.MessageUid, Assert.Single(orders.Find(e => true)).MessageUid);

                // EOT closes the dialogue, and the module answers with END.
                dev.Send("<EOT.R01>" + Hdr("105") + "</EOT.R01>");
                Assert.Contains("<END.R01>", dev.TakeText("</END.R01>"));
            }
        }

        [Fact]
        public void ANewHelloAfterALinkDroppedInAMessageIsAcked()
        {
            // No DevicePlayer here: the module listens on a free port and the test connects as the
            // device.
            int port = EngineHarness.FreePort();
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Guid.NewGuid(), "coag", "prineTia.Translator.Coagsense.QuaritoCoagsense, prineTia.Translator.Coagsense", port, "connector.listen = true"));
                // Gives the module's listener time to open before the first connect.
                Thread.Sleep(1500);
                using (var first = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    first.GetStream().Write(PacketEncoding.GetBytes("<HEL.R01><HDR>"), 0, 14);
                Thread.Sleep(500);
                using (var second = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                {
                    var hel = PacketEncoding.GetBytes("<HEL.R01>" + Hdr("201") + "</HEL.R01>");
                    second.GetStream().Write(hel, 0, hel.Length);
                    var buf = new byte[4096];
                    // A 10 s receive timeout makes a missing ACK fail the test instead of hanging
                    // it.
                    second.ReceiveTimeout = 10000;
                    // The ACK is expected to arrive within a single Read of up to 4096 bytes.
                    Assert.Contains("<ACK.ack_control_id V = \"201\"/>", PacketEncoding.GetString(buf, 0, second.GetStream().Read(buf, 0, buf.Length)));
                }
            }
        }
    }
}
