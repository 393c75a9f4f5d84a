/*
 * Tests of translators that speak ASTM over the E1381 link. Astm1381Device plays the device side
 * over a DevicePlayer, sending a whole message or receiving one that the engine sends, while the
 * engine harness stands for the data server. Each test starts its own module and checks what is
 * forwarded as results, what the device receives as an answer or as routed data, and which status
 * the engine reports.
 */
using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>082 Quidel Sofia over the framework's E1381 link.</summary>
    public class QuidelSofiaTests
    {
        [Fact]
        public void J082_1_PatientAndQcResultsAreForwarded()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "sofia", "prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia", dev.Port));
                Astm1381Device.Send(dev, "H|\\^&|||Sofia\rP|1|ACC100\rO|1|X||FluA^FluA|||||||||||P\rR|1|FluA|Negative\rL|1|N\r");
                // The letter in the order's specimen descriptor decides the patient type: "P"
                // gives "00".
                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("00", p.f36x_PatientType);
                // The specimen id is taken from the patient record, not from the order's "X".
                Assert.Equal("ACC100", p.Orders[0].f03_SpecimenIds[0]);
                Assert.Equal("FluA", p.Orders[0].f05_TestIds[0].c04_TestCode);
                Assert.Equal("Negative", p.Orders[0].Results[0].f04_ResulValues[0]);

                Astm1381Device.Send(dev, "H|\\^&|||Sofia\rP|1|QC7\rO|1|X||FluA^FluA|||||||||||Q\rR|1|FluA|Positive\rL|1|N\r");
                // "Q" gives patient type "11".
                Assert.Equal("11", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].f36x_PatientType);

                // a patient of another specimen type and an order without results are left out, the rest goes on
                Astm1381Device.Send(dev, "H|\\^&|||Sofia\rP|1|CAL1\rO|1|X||FluA^FluA|||||||||||C\rR|1|FluA|Positive\r" +
                    "P|2|ACC200\rO|1|X||FluB^FluB|||||||||||P\rP|3|ACC300\rO|1|X||FluA^FluA|||||||||||P\rR|1|FluA|Negative\rL|1|N\r");
                // Only ACC300 is left, because CAL1 has descriptor "C" and ACC200's order has no
                // results.
                Assert.Equal("ACC300", Assert.Single(Astm.Of(h.WaitFor<xwmResults>()).Header.Patients).f03_PracticeId);
            }
        }
    }
}

namespace prineTia.Tests
{
    /// <summary>008 CLC800: results to the DS; a host query answered with the queued order.</summary>
    public class CLC800Tests
    {
        private static readonly Guid Uid = Guid.NewGuid();

        private static EngineHarness Start(DevicePlayer dev_)
        {
            var h = new EngineHarness();
            // QueryBased holds routed orders until the device asks for them.
            h.Start(EngineHarness.Module(Uid, "clc", "prineTia.Translator.CLC800.QuaritoCLC800, prineTia.Translator.CLC800", dev_.Port, "param.download_type = QueryBased"));
            return h;
        }

        [Fact]
        public void J008_1_ResultsAreForwarded()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                Astm1381Device.Send(dev, "H|\\^&|||CLC800\rP|1|PAT1\rO|1|ACC1||^^^GLU\\^^^CHOL\rR|1|^^^GLU|5.4|mmol/L||N||F\rR|2|^^^CHOL|4.2\rL|1|N\r");
                var o = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0];
                Assert.Equal("ACC1", o.f03_SpecimenIds[0]);
                // The two tests in the order's repeat field become two test ids, in the same
                // order.
                Assert.Equal(new[] { "GLU", "CHOL" }, o.f05_TestIds.Select(t => t.c04_TestCode));
                Assert.Equal("5.4", o.Results[0].f04_ResulValues[0]);
                // The value and units of the first result come through unchanged.
                Assert.Equal("mmol/L", o.Results[0].f05_Units);
            }
        }

        [Fact]
        public void J008_2_QueryIsAnsweredWithTheQueuedOrder_AndTheDownloadReported()
        {
            using (var rig = new LinkRig("prineTia.Translator.CLC800.QuaritoCLC800, prineTia.Translator.CLC800", "QueryBased"))
            {
                var order = rig.Order("H|\\^&\rP|1|PAT8|||DOE^JANE||19800101|F\rO|1|ACC8||^^^GLU\\^^^NA|R||||||||||SRM\rL|1|N\r");
                // the first answer is refused; the order is asked for again
                string query = "H|\\^&\rQ|1|PAT8^ACC8||^^^ALL\rL|1|N\r";
                Astm1381Device.Send(rig.Dev, query);
                // The device refuses the first answer; the status for the order says the
                // instrument naked it.
                rig.Refuse();
                Assert.Equal(kvStatusCode.INSTRUMENT_NAKED_MESSAGE, rig.StatusOf(order).StatusCode);
                Astm1381Device.Send(rig.Dev, query);
                string answer = Astm1381Device.Receive(rig.Dev);
                // The answer that is accepted is reported as OPERATION_SUCCESS for the same order.
                Assert.Equal(kvStatusCode.OPERATION_SUCCESS, rig.StatusOf(order).StatusCode);
                var sent = new xAstmStorage();
                // The answer must deserialize as well-formed ASTM.
                Assert.True(sent.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(answer))));
                var p = sent.Header.Patients[0];
                // DOE and JANE are joined with a comma in the last-name field.
                Assert.Equal("DOE,JANE", p.f06_Patient.c01_LastName);
                // Each test of the routed order is sent as its own order record.
                Assert.Equal(new[] { "GLU", "NA" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.Equal(new[] { "ACC8", "2", "1" }, p.Orders[0].f03_SpecimenIds);
                // The SRM descriptor is sent as "1".
                Assert.Equal("1", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
            }
        }

        [Fact]
        public void J008_2_QueryWithoutOrderGetsAnEmptyAnswer()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|NOBODY^X||^^^ALL\rL|1|N\r");
                // With nothing queued, the answer holds only the header and the terminator.
                Assert.Equal("H|\\^&\rL|1|N\r", Astm1381Device.Receive(dev));
            }
        }
    }
}

namespace prineTia.Tests
{
    /// <summary>015 CD1800 emulator: routed results go out on the link, test codes mapped.</summary>
    public class EmuCD1800Tests
    {
        [Fact]
        public void J015_1_RoutedResultsAreSentAsCD1800Astm()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                // The map line sends GLU as 1001; UNMAPPED has no map line.
                h.Start(EngineHarness.Module(uid, "cd", "prineTia.Translator.EmuCD1800.quaritoEmuCD1800, prineTia.Translator.EmuCD1800", dev.Port, "param.map.GLU = 1001"));
                // The 34 bars after "P|1" put "00" in field 36, the patient type.
                string patient = "P|1" + new string('|', 34) + "00";
                h.SendFromDataServer(uid, new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\r" + patient + "\rO|1|ACC5\rR|1|^^^GLU|5.4|mmol/L||H||F\rR|2|^^^UNMAPPED|1\rL|1|N\r") });
                string sent = Astm1381Device.Receive(dev);
                // The header declares '$' as the repeat, '!' as the component and '&' as the
                // escape delimiter, so the mapped test id reads "!!!1001".
                Assert.StartsWith("H|$!&|", sent);
                Assert.Contains("\rO|1|ACC5|", sent);
                Assert.Contains("\rR|1|!!!1001|5.4|mmol/L||H||F", sent);
                // A result whose code has no mapping is left out.
                Assert.DoesNotContain("UNMAPPED", sent);
            }
        }

        [Fact]
        public void J015_1_ResultsCutOffByALinkDrop_AreSentOnTheNextLinkWithoutWaitingOutTheOldOne()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "cd", "prineTia.Translator.EmuCD1800.quaritoEmuCD1800, prineTia.Translator.EmuCD1800", dev.Port));
                h.SendFromDataServer(uid, new xwmResults { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1\rO|1|ACC6\rR|1|^^^GLU|5.4\rL|1|N\r") });
                // Take the module's ENQ, then drop the connection before answering it.
                dev.TakeUntil(5);
                dev.Drop(); // before it answers the ENQ
                // 18 seconds is shorter than the 15 s plus 10 s named beside it, so the message
                // must arrive without those being waited out.
                Assert.StartsWith("H|$!&|", Astm1381Device.Receive(dev, 18)); // not after the old ENQ's 15 s and the 10 s retry delay
            }
        }
    }

    /// <summary>018 AWAce: cleaned results to the DS; orders sent at once, or an "F" answer to a query.</summary>
    public class AWAceTests
    {
        private static readonly Guid Uid = Guid.NewGuid();

        /// <summary>
        /// download_type chooses between waiting for a query and sending at once.
        /// </summary>
        private static EngineHarness Start(DevicePlayer dev_, string downloadType_)
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(Uid, "aw", "prineTia.Translator.AWAce.QuaritoAWAce, prineTia.Translator.AWAce", dev_.Port, "param.download_type = " + downloadType_));
            return h;
        }

        [Fact]
        public void J018_1_CleanedResultsAreForwarded()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "QueryBased"))
            {
                Astm1381Device.Send(dev, "H|\\^&\rP|1|PAT1\rO|1|ACC1||^^^K|||||||Q||||SRM\rR|1|^^^K|4.1|mmol/L\rR|2|^^^NA|N/A\rL|1|N\r");
                var o = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0];
                // The action code "Q" becomes "N", the SRM descriptor is cleared, and "N/A"
                // becomes an empty value.
                Assert.Equal("N", o.f12_ActionCode);
                Assert.Equal("", o.f16_SpecimenDescriptor.c01_SpecimenType);
                Assert.Equal("4.1", o.Results[0].f04_ResulValues[0]);
                Assert.Equal("", o.Results[1].f04_ResulValues.Single());
            }
        }

        [Fact]
        public void J018_2_QueriedOrderWaitsForItsQuery_AMessageOfTwoOrdersGoesOutOnce()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "QueryBased"))
            {
                h.SendFromDataServer(Uid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT2\rO|1|ACC2||^^^K|R\rO|2|ACC3||^^^NA|R\rL|1|N\r") });
                // Nothing may reach the device before its query.
                Assert.Empty(dev.WaitForBytes(1, 2));
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|^ALL||^^^ALL\rL|1|N\r");
                // After the device's query for all, the order goes out with action code "A".
                Assert.Contains("\rO|1|ACC2||^^^K|R||||||A\r", Astm1381Device.Receive(dev));
                Assert.Empty(dev.WaitForBytes(1, 2)); // a message of two orders goes out once
            }
        }

        [Fact]
        public void J018_2_OrdersGoOutAtOnce_AndAQueryWithoutOrderGetsF()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "Auto"))
            {
                h.SendFromDataServer(Uid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT2||||||19700102\rO|1|ACC2||^^^K|R||||||N||||SRM||||||||F\rL|1|N\r") });
                string sent = Astm1381Device.Receive(dev);
                // The patient record goes out as it was received.
                Assert.Contains("\rP|1|PAT2||||||19700102\r", sent);
                // The action code "N" is sent as "A", and the record ends there, so SRM and the
                // later fields are not sent.
                Assert.Contains("\rO|1|ACC2||^^^K|R||||||A\r", sent);
                Assert.EndsWith("\rL|1|F\r", sent);

                Astm1381Device.Send(dev, "H|\\^&\rQ|1|^NOSUCH||^^^ALL\rL|1|N\r");
                // A query for an unknown id is answered with just the header and terminator code
                // "F".
                Assert.Equal("H|\\^&\rL|1|F\r", Astm1381Device.Receive(dev));
            }
        }

        [Fact]
        public void J018_2_AFrameNeverAcked_TheEngineGoesOnWithTheNextOrder()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev, "Auto"))
            {
                foreach (var acc in new[] { "ACC4", "ACC5" })
                    h.SendFromDataServer(Uid, new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT4\rO|1|" + acc + "||^^^K|R\rL|1|N\r") });
                // Take the ENQ, ack it, then take the first frame up to its final LF and never
                // answer it.
                dev.TakeUntil(5);
                dev.Send(new byte[] { 6 });
                dev.TakeUntil(10); // the first frame, never ACKed: 018's failure callback throws on the link's timer
                // The second order, ACC5, has up to 40 seconds to go out.
                Assert.Contains("\rO|1|ACC5|", Astm1381Device.Receive(dev, 40));
            }
        }
    }

    /// <summary>024 Centaur: results one order per test; orders on query or at once, with their status.</summary>
    public class CentaurTests
    {
        private static readonly Guid Uid = Guid.NewGuid();

        [Fact]
        public void J024_1_ResultsAreForwardedOneOrderPerTest()
        {
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Uid, "cen", "prineTia.Translator.Centaur.QuaritoCentaur, prineTia.Translator.Centaur", dev.Port, "param.download_type = QueryBased"));
                // One message holds an order with two tests and a second patient.
                Astm1381Device.Send(dev, "H|\\^&\rP|1|PAT1\rO|1|ACC1||^^^TSH\\^^^FT4\rR|1|^^^TSH|2.1|mIU/L\rR|2|^^^FT4|No Value\rP|2|PAT2\rO|1|ACC2||^^^TSH\rR|1|^^^TSH|3.3\rL|1|N\r");
                var patients = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients;
                var orders = patients[0].Orders;
                // There is one order per test, in the order of the results.
                Assert.Equal(new[] { "TSH", "FT4" }, orders.Select(o => o.f05_TestIds.Single().c04_TestCode));
                Assert.Equal("2.1", orders[0].Results.Single().f04_ResulValues[0]);
                // "No Value" is forwarded as an empty result value.
                Assert.Equal("", orders[1].Results.Single().f04_ResulValues.Single());
                Assert.Equal(("ACC2", "3.3"), (patients[1].Orders.Single().f03_SpecimenIds[0], patients[1].Orders[0].Results.Single().f04_ResulValues[0]));
            }
        }

        [Fact]
        public void J024_2_QueryIsAnsweredWithTheOrder_OrI_AndTheDownloadReported()
        {
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Uid, "cen", "prineTia.Translator.Centaur.QuaritoCentaur, prineTia.Translator.Centaur", dev.Port, "param.download_type = QueryBased"));
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT3\rO|1|ACC3||^^^TSH|R\rL|1|N\r") };
                h.SendFromDataServer(Uid, order);
                // Half a second for the routed order to be queued.
                Thread.Sleep(500);
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|^NONE||^^^ALL\rL|1|N\r");
                // An unknown id is answered with terminator code "I".
                Assert.Equal("H|\\^&\rL|1|I\r", Astm1381Device.Receive(dev));
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|^ACC3||^^^ALL\rL|1|N\r");
                // The queued order goes out with action code "A", and the status for the routed
                // message is Success.
                Assert.Contains("\rO|1|ACC3||^^^TSH|R||||||A\r", Astm1381Device.Receive(dev));
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.Success, status.StatusCode);
            }
        }
    }

    /// <summary>051 CT Advantus: its own E1381 receive; one transmission to the DS.</summary>
    public class CtAdvantusTests
    {
        [Fact]
        public void J051_1_TransmissionIsAckedAndForwarded()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "ct", "prineTia.Translator.CtAdvantus.QuaritoCtAdvantus, prineTia.Translator.CtAdvantus", dev.Port));
                // The header carries the sender id CTADV^1.0 in field 5, processing id P, version
                // 1, and then the timestamp as yyyyMMddHHmmss.
                string header = string.Join("|", "H", "\\^&", "", "", "CTADV^1.0", "", "", "", "", "", "", "P", "1", "20261213101500");
                // No O record is sent: each patient's R record holds the test code in field 4 and
                // value^units in field 6.
                Astm1381Device.Send(dev, header + "\rP|1|X|Y|CASE7\rR|1|x|GLU|y|5.4^mmol/L\rP|2|X|Y|CASE8\rR|1|x|PRO|y|30\rL|1|N\r");
                var astm = Astm.Of(h.WaitFor<xwmResults>());
                var o = astm.Header.Patients[0].Orders.Single();
                var o2 = astm.Header.Patients[1].Orders.Single();
                Assert.Equal(("CASE8", "PRO"), (o2.f03_SpecimenIds[0], o2.Results.Single().f03_TestIds[0].c04_TestCode));
                Assert.Equal(new[] { "CTADV", "1.0" }, astm.Header.f05_SenderId);
                Assert.Equal("CASE7", o.f03_SpecimenIds[0]);
                // The order gets test code "UA", although no record names it.
                Assert.Equal("UA", o.f05_TestIds[0].c04_TestCode);
                Assert.Equal("GLU", o.Results.Single().f03_TestIds[0].c04_TestCode);
                Assert.Equal("5.4", o.Results[0].f04_ResulValues[0]);
                Assert.Equal("mmol/L", o.Results[0].f05_Units);
                // The header's timestamp becomes the result's completed time.
                Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), o.Results[0].f13_CompletedTimestamp);
            }
        }

        [Fact]
        public void J051_1_ACorruptedFrameIsNakedAndTakenWhenSentAgain()
        {
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Guid.NewGuid(), "ct", "prineTia.Translator.CtAdvantus.QuaritoCtAdvantus, prineTia.Translator.CtAdvantus", dev.Port));
                // ENQ, then wait for the ACK.
                dev.Send(new byte[] { 5 });
                dev.TakeUntil(6);
                var r = Astm1381Device.Frame(3, "R|1|x|GLU|y|5.4\r");
                var bad = (byte[])r.Clone();
                // The checksum is left as it was built for "5.4", so it no longer matches the
                // changed text.
                bad[16] = (byte)'9'; // 5.9
                foreach (var f in new[] { Astm1381Device.Frame(1, "H|\\^&\r"), Astm1381Device.Frame(2, "P|1|X|Y|CASE9\r"), bad, r, Astm1381Device.Frame(4, "L|1|N\r") })
                {
                    dev.Send(f);
                    // f == bad compares references, so only the changed copy expects a NAK; the
                    // correct frame 3 sent after it is acked.
                    Assert.Equal(f == bad ? "\u0015" : "\u0006", dev.TakeText(f == bad ? "\u0015" : "\u0006", 10));
                }
                dev.Send(new byte[] { 4 });
                // The value 5.4 shows that the naked frame was dropped and the resent one kept.
                Assert.Equal("5.4", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients.Single().Orders.Single().Results.Single().f04_ResulValues[0]);
            }
        }
    }
}
