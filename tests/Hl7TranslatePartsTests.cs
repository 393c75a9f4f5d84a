/*
 * Runs each translating HL7 part over messages built from the segments in M and checks the fields
 * it rewrites. A part is named by its assembly-qualified type string and driven through Outbound
 * or Inbound from Hl7Trip. The result t exposes the output text, the parsed header and patient,
 * the status, the acknowledgement and the audit entries. Seg takes a segment's text followed by
 * number and value pairs, and params_ takes lines of the form param.name = value.
 */
using System;
using System.Linq;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.Hl7Trip;

namespace prineTia.Tests
{
    /// <summary>Segments the tests of the translating HL7 parts build their messages from.</summary>
    internal static class M
    {
        /// <summary>
        /// Fields 15 and 16 carry AL and NE, the acknowledgement types several parts are expected
        /// to clear or keep.
        /// </summary>
        public const string Msh = @"MSH|^~\&|LIS|LAB|EMR|CLINIC|20240105101500||ORU^R01|MSG1|P|2.5|||AL|NE";
        /// <summary>
        /// The order header sends from CLINIC with control ID ORD1; acknowledgements echo ORD1 in
        /// MSA-2, and several inbound parts copy CLINIC into location fields.
        /// </summary>
        public const string MshOrm = @"MSH|^~\&|EMR|CLINIC|LIS|LAB|20240105101500||ORM^O01|ORD1|P|2.5";
        /// <summary>
        /// PID-3 is 12345, PID-8 is U and PID-10 is AA^Black, the values the sex and race maps act
        /// on; the value given with 18 is what the 074 and 075 tests expect in MSH-4.
        /// </summary>
        public static readonly string Pid = Seg("PID|1||12345||DOE^JANE^Q||19800101|U||AA^Black", 18, "ACCT77");
        public const string Pv1 = "PV1|1|I|CLIN^201^A^MAINFAC";
        /// <summary>
        /// The relationship SPO sits in GT1-11 after eight empty fields, so GTX.GetField(11) reads
        /// it.
        /// </summary>
        public const string Gt1 = "GT1|1||DOE^JOHN||||||||SPO";
        /// <summary>
        /// IN1-3 has two components and the value given with 17 is OTH, the inputs for the carrier
        /// trim and the insurance relationship maps.
        /// </summary>
        public static readonly string In1 = Seg("IN1|1|PLAN1|LabLink^HORIZON|ACME", 17, "OTH");
        /// <summary>
        /// ORC-2 holds the placer number ACC1, ORC-3 the filler number FIL1 and ORC-5 the status
        /// IP; results parts move FIL1 into ORC-2.
        /// </summary>
        public const string Orc = "ORC|NW|ACC1|FIL1||IP";
        public const string Obr = "OBR|1|ACC1|FIL1|GLU^Glucose^L|R";
        public const string Obx = "OBX|1|NM|GLU^Glucose^L||105|mg/dL|70-99|H|||F";
        public const string Dg1 = "DG1|1|I10|R53.83^Fatigue^I10";

        public static string Msg(params string[] segments_) => Hl7Kit.Msg(segments_);
        /// <summary>
        /// Oru is the shared results message; tests that expect no change compare t.Out with it
        /// directly, so its segment order has to survive the trip.
        /// </summary>
        public static string Oru => Msg(Msh, Pid, Pv1, In1, Gt1, Orc, Obr, Obx);
        /// <summary>
        /// The given PID follows the order header straight away, and the other segments follow in
        /// the order given.
        /// </summary>
        public static string Orm(string pid_, params string[] rest_) => Msg(new[] { MshOrm, pid_ }.Concat(rest_).ToArray());
    }

    /// <summary>020 DrabeRexResults: results to the EMR, performing lab written into OBR-21.</summary>
    public class DrabeRexResultsTests
    {
        /// <summary>
        /// Each part is loaded by an assembly-qualified name: namespace and type first, the
        /// assembly after the comma.
        /// </summary>
        private const string Type = "prineTia.Translator.DrabeRexResults.QuaritoDrabeRexResults, prineTia.Translator.DrabeRexResults";
        /// <summary>
        /// ZPS-2 is the lab code matched against OBR-24; ZPS-4 is an address with an empty second
        /// component, and ZPS-7 is a name in components 2 and 3.
        /// </summary>
        private const string Zps = "ZPS|1|LAB1|Main Lab|1 Lab Rd^^Labtown^ST^54321|555-1000|Contact|^SMITH^JANE|LAB1M|99D1234567";

        [Fact]
        public void J020_1_PerformingLabInObr21_EmbeddedDocumentsAndZpsDropped_Audited()
        {
            // OBR-24 names LAB1, so OBR-21 is rebuilt from the ZPS with the same code; OBX 2 and 3
            // carry embedded documents and are expected gone, while OBX 4 stays.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Gt1, M.Orc, Seg(M.Obr, 24, "LAB1"), M.Obx,
                "OBX|2|ED|PDF^Report||^application^pdf^Base64^QUJD", "OBX|3|ED|PDF^Report||^text^rtf^Base64^QUJD",
                "OBX|4|NM|NA^Sodium||140", Zps));
            var obr = t.Pid.ORC[0].OBR[0];
            // Worked from the ZPS: code, lab name, the address without its empty component,
            // components 3 and 2 of ZPS-7 joined by a space, the phone, then ZPS-9; ZPS-6 and
            // ZPS-8 are left out.
            Assert.Equal("LAB1^Main Lab^1 Lab Rd^Labtown^ST^54321^JANE SMITH^555-1000^99D1234567", obr.f21_Filler2);
            // Set IDs are not renumbered after the drop, so the kept results still read 1 and 4.
            Assert.Equal(new[] { "1", "4" }, obr.OBX.Select(x => x.f01_SequenceNr));
            Assert.DoesNotContain("ZPS", t.Out);
            Assert.Equal("", t.Msg.f15_AcceptAckType);
            Assert.Equal("", t.Msg.f16_ApplicationAckType);
            // The maps turn sex U into N, race AA into B with the text kept, and relationship SPO
            // into 2.
            Assert.Equal("N", t.Pid.f08_sex);
            Assert.Equal("B^Black", t.Pid.GetField(10));
            Assert.Equal("2", t.Pid.GTX.GetField(11));
            Assert.Equal(kvStatusCode.NORMAL, t.Status.StatusCode);
            // Audits carry PID-3, the placer number from ORC-2, and the name written as last name,
            // comma, first name, space, middle initial.
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J020_1_ObrWithoutMatchingLab_KeepsItsObr21()
        {
            // OBR-24 names LAB9, which no ZPS matches, so OBR-21 keeps its KEEP value.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, Seg(M.Obr, 21, "KEEP", 24, "LAB9"), M.Obx, Zps));
            Assert.Equal("KEEP", t.Pid.ORC[0].OBR[0].f21_Filler2);
        }

        [Fact]
        public void J020_1_MessageWithoutPatient_IsNotSent_ErrorReported()
        {
            // A message with no PID has to end in an Error status whose text starts with the
            // prefix checked below.
            var t = Outbound(Type, M.Msg(M.Msh, M.Orc, M.Obr), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
            Assert.StartsWith("eClinical Exception", t.Status.Message);
        }
    }

    /// <summary>022 MitaLix: results to the EMR with every order complete.</summary>
    public class MitaLixTests
    {
        private const string Type = "prineTia.Translator.MitaLix.QuaritoMitaLix, prineTia.Translator.MitaLix";

        [Fact]
        public void J022_1_OrdersMarkedComplete_UnknownSexBlank_Audited()
        {
            // The second order has status A and is set to CM as well, so every ORC-5 is rewritten
            // whatever its value.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, M.Obr, M.Obx, "ORC|RE|ACC2|FIL2||A", M.Obr));
            Assert.Equal(new[] { "CM", "CM" }, t.Pid.ORC.Select(o => o.f05_OrderStatus));
            Assert.Equal("", t.Pid.f08_sex);
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J022_1_MessageWithoutPatient_ErrorReportedThoughTheAuditFails()
        {
            var t = Outbound(Type, M.Msg(M.Msh, M.Orc, M.Obr), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
            // The error is still reported although no audit entry is written, since there is no
            // patient to audit.
            Assert.Empty(t.Audit);
        }

        [Fact]
        public void J022_1_SexMapOff_UnknownSexKept()
        {
            // With only the sex map switched off, U stays while orders are still marked CM, so the
            // flag governs the sex map alone.
            var t = Outbound(Type, M.Oru, params_: "param.xlate_sex = false\n");
            Assert.Equal("U", t.Pid.f08_sex);
            Assert.Equal("CM", t.Pid.ORC[0].f05_OrderStatus);
        }
    }

    /// <summary>023 SystemEdxBilling: billing feed, sanitised, relationship and sex mapped.</summary>
    public class SystemEdxBillingTests
    {
        private const string Type = "prineTia.Translator.SystemEdxBilling.QuaritoSystemEdxBilling, prineTia.Translator.SystemEdxBilling";

        [Fact]
        public void J023_1_BillingMessageSanitised_CodesMapped()
        {
            // A tab inserted into PID-5 is expected to be removed, leaving the name components
            // intact.
            var t = Outbound(Type, M.Oru.Replace("DOE^JANE", "DOE\t^JANE"));
            Assert.Equal("DOE^JANE^Q", t.Pid.GetField(5));
            Assert.Equal("N", t.Pid.f08_sex);
            // Race stays AA^Black here, unlike the parts that map it, while GT1-11 SPO becomes 2
            // and IN1-17 OTH becomes 3.
            Assert.Equal("AA^Black", t.Pid.GetField(10));
            Assert.Equal("2", t.Pid.GTX.GetField(11));
            Assert.Equal("3", t.Pid.INX[0].GetField(17));
            Assert.Equal(kvStatusCode.NORMAL, t.Status.StatusCode);
        }
    }

    /// <summary>026 ZenteRo: billing feed, sanitised only.</summary>
    public class ZenteRoTests
    {
        private const string Type = "prineTia.Translator.ZenteRo.QuaritoZenteRo, prineTia.Translator.ZenteRo";

        [Fact]
        public void J026_1_BillingMessageSanitised_OtherwiseUnchanged()
        {
            // A tab and a DEL character are both removed, and the output must equal Oru exactly,
            // so nothing else changes.
            var t = Outbound(Type, M.Oru.Replace("DOE^JANE", "DOE\t^JA\x7FNE"));
            Assert.Equal(M.Oru, t.Out);
        }

        [Fact]
        public void J026_1_DftKeepsGuarantorBeforeInsurance_EveryFieldSanitised()
        {
            // The second IN1 gets a field 16, the only place the text |X occurs, so the replace
            // below puts a control character at the end of that field alone.
            string dft = M.Msg(M.Msh.Replace("ORU^R01", "DFT^P03"), M.Pid, M.Pv1, "FT1|1||20240105", M.Gt1, M.In1, Seg("IN1|2|PLAN2", 16, "X"));
            var t = Outbound(Type, dft.Replace("|X", "|X\x01"));
            // Output equal to the DFT as built shows the control character stripped and GT1 still
            // written ahead of both IN1 segments.
            Assert.Equal(dft, t.Out);
        }
    }

    /// <summary>028 GarlaTo: billing feed with the account (ORC-3) moved to PV1-19.</summary>
    public class GarlaToTests
    {
        private const string Type = "prineTia.Translator.GarlaTo.QuaritoGarlaTo, prineTia.Translator.GarlaTo";

        [Fact]
        public void J028_1_AccountMovedToPv1_OrdersDropped_CodesMapped()
        {
            var t = Outbound(Type, M.Oru);
            // ORC-3, the filler number FIL1, is expected in PV1-19; after that the orders and
            // their requests are dropped.
            Assert.Equal("FIL1", t.Pid.PV1.f19_VisitId);
            Assert.Empty(t.Pid.ORC);
            Assert.DoesNotContain("OBR", t.Out);
            Assert.Equal("", t.Msg.f15_AcceptAckType);
            Assert.Equal("", t.Msg.f16_ApplicationAckType);
            // Race AA becomes a long text form with the original text kept, sex U becomes UNKNOWN
            // and IN1-17 OTH becomes 4.
            Assert.Equal("BLACK OR AFRICAN AMERICAN^Black", t.Pid.GetField(10));
            Assert.Equal("UNKNOWN", t.Pid.f08_sex);
            Assert.Equal("2", t.Pid.GTX.GetField(11));
            Assert.Equal("4", t.Pid.INX[0].GetField(17));
        }

        [Fact]
        public void J028_1_MessageWithoutOrder_IsNotSent_ErrorReported()
        {
            // Without an ORC there is nothing to copy into PV1-19, and the part reports an Error
            // with its own message prefix.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Pv1), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
            Assert.StartsWith("Pritevel Exception", t.Status.Message);
        }
    }

    /// <summary>038 SolraLio: messages to the EMR without guarantor and insurance.</summary>
    public class SolraLioTests
    {
        private const string Type = "prineTia.Translator.SolraLio.QuaritoSolraLio, prineTia.Translator.SolraLio";

        [Fact]
        public void J038_1_GuarantorAndInsuranceDropped_ReceivingAppFromFacility_Audited()
        {
            var t = Outbound(Type, M.Oru);
            // GT1 and IN1 are removed entirely; MSH-5 takes MAINFAC, the fourth component of
            // PV1-3.
            Assert.Null(t.Pid.GTX);
            Assert.Empty(t.Pid.INX);
            Assert.Equal("MAINFAC", t.Msg.GetField(5));
            Assert.Equal("U", t.Pid.f08_sex);
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J038_1_MessageWithoutVisit_IsNotSent_ErrorReported()
        {
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, M.Obr), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
        }
    }

    /// <summary>042 ObmelorOrders: orders from Obmelor to the lab.</summary>
    public class ObmelorOrdersTests
    {
        private const string Type = "prineTia.Translator.ObmelorOrders.QuaritoObmelorOrders, prineTia.Translator.ObmelorOrders";

        [Fact]
        public void J042_1_PatientIdFacilityInsuranceAndCodesTranslated_AckedToTheSender()
        {
            // PID-2 holds X and PID-3 holds 555; PV1-3 starts with 12D4, IN1-3 is ABC^XYZ, IN1-17
            // is 1, GT1-11 is 5 and sex is 2.
            var t = Inbound(Type, M.Orm("PID|1|X|555||ROE^RICHARD||19700202|2||B^Black", "PV1|1|O|12D4^1",
                Seg("IN1|1|PLAN1|ABC^XYZ|ACME", 17, "1"), "GT1|1||ROE^RITA||||||||5", "ORC|NW|ACC200", "OBR|1|ACC200||CBC"));
            Assert.IsType<xwmOrder>(t.Received);
            Assert.Equal("555", t.Pid.f02_PatientIdExternal);
            // From PV1-3 beginning 12D4, the test expects MSH-4 to read 12.
            Assert.Equal("12", t.Msg.GetField(4));
            Assert.Equal("ABC", t.Pid.INX[0].f03_CarrierCode);
            // IN1-3 keeps its first component ABC, IN1-17 1 becomes SEL, GT1-11 5 becomes OTH, sex
            // 2 becomes M and race B becomes AA.
            Assert.Equal("SEL", t.Pid.INX[0].GetField(17));
            Assert.Equal("OTH", t.Pid.GTX.GetField(11));
            Assert.Equal("M", t.Pid.f08_sex);
            Assert.Equal("AA^Black", t.Pid.GetField(10));
            // The acknowledgement is addressed back to the sender: its MSH-6 takes CLINIC from the
            // order's MSH-4.
            Assert.Equal("CLINIC", t.Ack.GetField(6));
        }

        [Fact]
        public void J042_1_OrderWithoutVisit_StillReachesTheLab_FacilityCleared()
        {
            // With no PV1 the order is still accepted with AA, PID-2 is still filled from PID-3,
            // and MSH-4 is left empty.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD", "ORC|NW|ACC200"));
            Assert.Equal("AA", t.Ack.MSA_Segment.f01_AcknowledgementCode);
            Assert.Equal("555", t.Pid.f02_PatientIdExternal);
            Assert.Equal("", t.Msg.GetField(4));
        }
    }

    /// <summary>043 TalveNix: v2.3 messages without diagnoses.</summary>
    public class TalveNixTests
    {
        private const string Type = "prineTia.Translator.TalveNix.QuaritoTalveNix, prineTia.Translator.TalveNix";
        /// <summary>
        /// One DG1 follows PV1 and one follows OBR, so diagnoses are tested under both the visit
        /// and the request.
        /// </summary>
        private static readonly string WithDiagnoses = M.Msg(M.Msh, M.Pid, M.Pv1, M.Dg1, M.Gt1, M.Orc, M.Obr, M.Dg1, M.Obx);

        [Fact]
        public void J043_1_DiagnosesDropped_Version23_CodesMapped_Audited()
        {
            var t = Outbound(Type, WithDiagnoses);
            Assert.DoesNotContain("DG1", t.Out);
            // MSH-12 is rewritten from 2.5 to 2.3, race AA becomes B and GT1-11 SPO becomes 2.
            Assert.Equal("2.3", t.Msg.f12_VersionId);
            Assert.Equal("B^Black", t.Pid.GetField(10));
            Assert.Equal("2", t.Pid.GTX.GetField(11));
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J043_1_MessageWithoutOrder_SentReportedThoughTheAuditFails()
        {
            // Unlike 020, a message with no order is still sent with a NORMAL status, while the
            // audit writes nothing.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Pv1));
            Assert.Equal(kvStatusCode.NORMAL, t.Status.StatusCode);
            Assert.Empty(t.Audit);
        }

        [Fact]
        public void J043_1_ExcludeDg1Off_DiagnosesKept()
        {
            var t = Outbound(Type, WithDiagnoses, params_: "param.exclude_dg1 = false\n");
            Assert.Single(t.Pid.PV1.DG1);
            Assert.Single(t.Pid.ORC[0].OBR[0].DG1);
        }
    }

    /// <summary>048 SolneVan: messages from SolneVan, location from MSH-4.</summary>
    public class SolneVanTests
    {
        private const string Type = "prineTia.Translator.SolneVan.QuaritoSolneVan, prineTia.Translator.SolneVan";
        /// <summary>
        /// These newline-separated lines switch on the race, relationship and sex maps.
        /// </summary>
        private const string Maps = "param.xlate_race = true\nparam.xlate_relationship = true\nparam.xlate_sex = true\n";

        [Fact]
        public void J048_1_LocationFromSendingFacility_CodesMapped_Audited()
        {
            // PV1-3 is expected to be replaced whole by CLINIC, the order's MSH-4, and ORC-13 gets
            // the same value.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD^T||19700202|M||WHITE", "PV1|1|O|OLD^1^2^FAC",
                "GT1|1||ROE^RITA||||||||2", "ORC|NW|ACC48|FIL48", "OBR|1|ACC48||CBC"), Maps);
            Assert.Equal("CLINIC", t.Pid.PV1.GetField(3));
            Assert.Equal("CLINIC", t.Pid.ORC[0].GetField(13));
            // WHITE maps to CA and GT1-11 2 maps to SPO; inbound audits use the filler number
            // FIL48 rather than the placer.
            Assert.Equal("CA", t.Pid.GetField(10));
            Assert.Equal("SPO", t.Pid.GTX.GetField(11));
            t.AssertAudited("555", "FIL48", "ROE,RICHARD T");
        }

        [Fact]
        public void J048_1_MessageWithoutVisit_GetsOne_MapsOnByDefault_DateFormatFromParam()
        {
            // No PV1 is given, yet the tree gets one carrying CLINIC; race is mapped without Maps,
            // so the maps are on by default, and date_format makes the ack timestamp date only.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD||19700202|M||WHITE", "ORC|NW|ACC48|FIL48"), "param.date_format = yyyyMMdd\n");
            Assert.Equal("CLINIC", t.Pid.PV1.GetField(3));
            Assert.Equal("CA", t.Pid.GetField(10));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), t.Ack.GetField(7));
        }

        [Fact]
        public void J048_1_MessageWithoutPatient_AnsweredAE()
        {
            // Without a PID the part still acknowledges, with AE and MSA-2 echoing ORD1 from the
            // order header's MSH-10.
            var t = Inbound(Type, M.Msg(M.MshOrm, "ORC|NW|ACC48|FIL48"));
            Assert.Equal("AE", t.Ack.MSA_Segment.f01_AcknowledgementCode);
            Assert.Equal("ORD1", t.Ack.MSA_Segment.f02_MessageControlId);
        }
    }

    /// <summary>052 CureMdOrders: orders from CureMD.</summary>
    public class CureMdOrdersTests
    {
        private const string Type = "prineTia.Translator.CureMdOrders.QuaritoCureMdOrders, prineTia.Translator.CureMdOrders";
        /// <summary>
        /// Sex MALE, a race code with the text Black, GT1-11 3 and OBR-5 Stat are the values the
        /// maps act on.
        /// </summary>
        private static readonly string Order = M.Orm("PID|1||555||ROE^RICHARD||19700202|MALE||2054-5^Black", "GT1|1||ROE^RITA||||||||3",
            "ORC|NW|ACC52", "OBR|1|ACC52||CBC|Stat");

        [Fact]
        public void J052_1_RaceRelationshipSexAndPriorityMapped()
        {
            var t = Inbound(Type, Order, "param.xlate_race = true\nparam.xlate_relationship = true\nparam.xlate_sex = true\n");
            Assert.Equal("AA^Black", t.Pid.GetField(10));
            Assert.Equal("CHD", t.Pid.GTX.GetField(11));
            Assert.Equal("M", t.Pid.f08_sex);
            // GT1-11 3 becomes CHD, and the priority Stat becomes S.
            Assert.Equal("S", t.Pid.ORC[0].OBR[0].f05_Priority);
        }

        [Fact]
        public void J052_1_PriorityMapOff_OrderPassesUnchanged()
        {
            // Turning off the priority map alone leaves the message whole, which means the race,
            // relationship and sex maps stay off unless switched on.
            var t = Inbound(Type, Order, "param.xlate_priority = false\n");
            Assert.Equal(Order, t.Out);
        }
    }

    /// <summary>053 CureMdResults: results to CureMD.</summary>
    public class CureMdResultsTests
    {
        private const string Type = "prineTia.Translator.CureMdResults.QuaritoCureMdResults, prineTia.Translator.CureMdResults";

        [Fact]
        public void J053_1_OrdersSetToRe_PlacerFromFiller_VisitDropped_PriorityMapped()
        {
            // Results go back with ORC-1 RE, ORC-2 taken from the filler number in ORC-3, ORC-5
            // cleared, PV1 removed and MSH-15 cleared.
            var t = Outbound(Type, M.Oru);
            var orc = t.Pid.ORC[0];
            Assert.Equal("RE", orc.f01_OrderControl);
            Assert.Equal("FIL1", orc.f02_PlacerOrderNumber);
            Assert.Equal("", orc.f05_OrderStatus);
            Assert.Null(t.Pid.PV1);
            Assert.Equal("", t.Msg.f15_AcceptAckType);
            // The priority R in OBR-5 is written out as Normal.
            Assert.Equal("Normal", orc.OBR[0].f05_Priority);
        }
    }

    /// <summary>056 EvroMex: messages relayed, insurance code trimmed, codes mapped.</summary>
    public class EvroMexTests
    {
        private const string Type = "prineTia.Translator.EvroMex.QuaritoEvroMex, prineTia.Translator.EvroMex";

        [Fact]
        public void J056_1_InsuranceCodeTrimmed_CodesMapped_Audited()
        {
            // IN1-3 is cut to its second component; IN1-17 1 becomes SEL, GT1-11 3 becomes OTH and
            // sex N becomes U.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD^T||19700202|N", Seg("IN1|1|PLAN1|LabLink^HORIZON|ACME", 17, "1"),
                "GT1|1||ROE^RITA||||||||3", "ORC|NW|ACC56|FIL56"));
            Assert.Equal("HORIZON", t.Pid.INX[0].f03_CarrierCode);
            Assert.Equal("SEL", t.Pid.INX[0].GetField(17));
            Assert.Equal("OTH", t.Pid.GTX.GetField(11));
            Assert.Equal("U", t.Pid.f08_sex);
            // Only the first ten characters of the ack timestamp, the date and the 24-hour hour,
            // are compared with the current time.
            Assert.Equal(DateTime.Now.ToString("yyyyMMddHH"), t.Ack.GetField(7).Substring(0, 10));
            t.AssertAudited("555", "FIL56", "ROE,RICHARD T");
        }

        [Fact]
        public void J056_1_InsuranceCodeWithoutCaret_Unchanged()
        {
            // A carrier code without a caret has no second component to take and is left as it
            // stands.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD", "IN1|1|PLAN1|HORIZON", "ORC|NW|ACC56|FIL56"));
            Assert.Equal("HORIZON", t.Pid.INX[0].f03_CarrierCode);
        }
    }

    /// <summary>060 dorreZoResults: results to dorreZo without insurance and guarantor.</summary>
    public class DorreZoResultsTests
    {
        private const string Type = "prineTia.Translator.dorreZoResults.TpmeMdResults, prineTia.Translator.dorreZoResults";

        [Fact]
        public void J060_1_InsuranceAndGuarantorDropped_PatientCleaned_AnalysisTimeSet_Audited()
        {
            // PID-11 has runs of spaces, and PID-13, PID-14 and PID-19 have punctuation; ORC-12
            // and OBR-16 carry a provider, and OBR-7 and OBX-14 hold different times.
            var t = Outbound(Type, M.Msg(M.Msh,
                Seg(M.Pid, 11, "1  MAIN   ST^^TOWN^ST^12345", 13, "(555) 123-4567", 14, "555.987.6543", 19, "123-45-6789"),
                M.Pv1, M.In1, M.Gt1, Seg(M.Orc, 12, "DOC1^HOUSE^GREG"), Seg(M.Obr, 7, "20240105080000", 16, "DOC1^HOUSE^GREG^^MD"),
                Seg(M.Obx, 14, "20240105153000")));
            var pid = t.Pid;
            // MSH-15 AL is expected to become AA; IN1 is removed, while GT1 stays as a segment
            // with its fields emptied.
            Assert.Equal("AA", t.Msg.f15_AcceptAckType);
            Assert.Empty(pid.INX);
            Assert.Equal("GT1", pid.GTX.GetField(0));
            Assert.Equal("", pid.GTX.GetField(1));
            // Punctuation is stripped from the SSN and phone numbers to leave digits only, and
            // runs of spaces in the address collapse to one.
            Assert.Equal("123456789", pid.f19_SSN);
            Assert.Equal("", pid.f08_sex);
            Assert.Equal("1 MAIN ST^^TOWN^ST^12345", pid.GetField(11));
            Assert.Equal("5551234567", pid.GetField(13));
            Assert.Equal("5559876543", pid.GetField(14));
            var orc = pid.ORC[0];
            Assert.Equal("NW", orc.f01_OrderControl);
            // ORC-12 gets NPI as a later component after a run of empty ones, and in OBR-16 the
            // value in component 5 is copied into component 7.
            Assert.Equal("DOC1^HOUSE^GREG^^^^^^^^^^NPI", orc.GetField(12));
            Assert.Equal("DOC1^HOUSE^GREG^^MD^^MD", orc.OBR[0].GetField(16));
            // OBR-7 takes the OBX-14 time, and OBX-19 is that same time written with a four-digit
            // fraction.
            Assert.Equal("20240105153000", orc.OBR[0].GetField(7));
            Assert.StartsWith("20240105153000.0000", orc.OBR[0].OBX[0].GetField(19));
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }
    }

    /// <summary>062 EpicOrders: orders from Epic.</summary>
    public class EpicOrdersTests
    {
        private const string Type = "prineTia.Translator.EpicOrders.QuaritoEpicOrders, prineTia.Translator.EpicOrders";

        [Fact]
        public void J062_1_Pid2FromPid3_OutpatientClass_AckIn24HourClock()
        {
            // PID-2 OLD is replaced by PID-3 555 and PV1-2 INPATIENT becomes O; sex MALE stays
            // because the maps are off by default.
            var t = Inbound(Type, M.Orm("PID|1|OLD|555||ROE^RICHARD||19700202|MALE||WHITE", "PV1|1|INPATIENT|CLIN", "ORC|NW|ACC62"));
            Assert.Equal("555", t.Pid.f02_PatientIdExternal);
            Assert.Equal("O", t.Pid.PV1.f02_PatientClass);
            Assert.Equal("MALE", t.Pid.f08_sex);
            Assert.Equal(DateTime.Now.ToString("yyyyMMddHH"), t.Ack.GetField(7).Substring(0, 10));
        }

        [Fact]
        public void J062_1_MapsOn_CodesMapped()
        {
            // With the maps on, MALE becomes M, WHITE becomes CA and GT1-11 4 becomes OTH.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD||19700202|MALE||WHITE", "PV1|1|OUTPATIENT", "GT1|1||ROE^RITA||||||||4"),
                "param.xlate_race = true\nparam.xlate_relationship = true\nparam.xlate_sex = true\n");
            Assert.Equal("M", t.Pid.f08_sex);
            Assert.Equal("CA", t.Pid.GetField(10));
            Assert.Equal("OTH", t.Pid.GTX.GetField(11));
        }
    }

    /// <summary>063 EpicResults: results to Epic.</summary>
    public class EpicResultsTests
    {
        private const string Type = "prineTia.Translator.EpicResults.QuaritoEpicResults, prineTia.Translator.EpicResults";

        [Fact]
        public void J063_1_OrdersSetToRe_VisitCleared_ReceivingFacilitySet_Audited()
        {
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, Seg(M.Pv1, 8, "REF^WELBY", 44, "20240105080000"),
                M.Gt1.Replace("SPO", "DAU"), M.Orc, M.Obr, M.Obx));
            // MSH-6 is set to a fixed name, and PV1-3, PV1-8 and PV1-44 are all emptied.
            Assert.Equal("SampleLab", t.Msg.GetField(6));
            Assert.Equal("", t.Pid.PV1.GetField(3));
            Assert.Equal("", t.Pid.PV1.GetField(8));
            Assert.Equal("", t.Pid.PV1.GetField(44));
            Assert.Equal("RE", t.Pid.ORC[0].f01_OrderControl);
            Assert.Equal("3", t.Pid.GTX.GetField(11));
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J063_1_PatientWithoutVisit_IsSent()
        {
            // A patient without PV1 is sent all the same: PV1 stays absent and the order is still
            // set to RE.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, M.Obr));
            Assert.Null(t.Pid.PV1);
            Assert.Equal("RE", t.Pid.ORC[0].f01_OrderControl);
        }
    }

    /// <summary>072 CybeVia: results as HL7 v2.3 ORU^R01.</summary>
    public class CybeViaTests
    {
        private const string Type = "prineTia.Translator.CybeVia.QuaritoCybeVia, prineTia.Translator.CybeVia";

        [Fact]
        public void J072_1_SentAsOruR01V23_CodesMapped_Audited()
        {
            var t = Outbound(Type, M.Msg(M.Msh.Replace("ORU^R01", "ORM^O01"), Seg(M.Pid, 2, "EXT9"), M.Pv1, M.Gt1.Replace("SPO", "SON"), M.Orc, M.Obr, M.Obx));
            Assert.Equal("ORU^R01", t.Msg.f09_MessageType);
            Assert.Equal("2.3", t.Msg.f12_VersionId);
            Assert.Equal("P", t.Msg.f11_ProcessingId);
            // MSH-10 is regenerated and begins with the current date and hour; the audit uses
            // PID-2 EXT9 rather than PID-3.
            Assert.Equal(DateTime.Now.ToString("yyyyMMddHH"), t.Msg.f10_MessageControlId.Substring(0, 10));
            Assert.Equal("3", t.Pid.GTX.GetField(11));
            Assert.Equal(kvStatusCode.NORMAL, t.Status.StatusCode);
            t.AssertAudited("EXT9", "ACC1", "DOE,JANE Q");
        }
    }

    /// <summary>073 WelriTorOrders: orders from WelriTor.</summary>
    public class WelriTorOrdersTests
    {
        private const string Type = "prineTia.Translator.WelriTorOrders.QuaritoWelriTorOrders, prineTia.Translator.WelriTorOrders";

        [Fact]
        public void J073_1_PatientIdLocationAndNamesFixed_CodesMapped_Audited()
        {
            // MSH-4 is replaced with a three-component value, ORC-10 and OBR-10 carry names
            // without a leading ID component, and PID-2 is empty.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD^T||19700202|MALE||WHITE", "GT1|1||ROE^RITA||||||||2",
                Seg("ORC|NW|ACC73|FIL73", 10, "SMITH^JOHN", 13, "OLD"), Seg("OBR|1|ACC73||CBC", 10, "JONES^MARY")).Replace("|CLINIC|", "|NORTHCL^2.16.840.1^ISO|"));
            Assert.Equal("555", t.Pid.f02_PatientIdExternal);
            var orc = t.Pid.ORC[0];
            // ORC-13 takes only the first component of MSH-4, and each name moves one component
            // right behind an empty ID.
            Assert.Equal("NORTHCL", orc.GetField(13));
            Assert.Equal("^SMITH^JOHN", orc.GetField(10));
            Assert.Equal("^JONES^MARY", orc.OBR[0].GetField(10));
            Assert.Equal("M", t.Pid.f08_sex);
            Assert.Equal("CA", t.Pid.GetField(10));
            Assert.Equal("SPO", t.Pid.GTX.GetField(11));
            t.AssertAudited("555", "FIL73", "ROE,RICHARD T");
        }

        [Fact]
        public void J073_1_EnteredByWithoutName_GetsTheDefaultId()
        {
            // PID-2 X9 is kept, so it is filled only when empty; ORC-10 with a single component is
            // replaced by default_ordeby.
            var t = Inbound(Type, M.Orm("PID|1|X9|555||ROE^RICHARD", Seg("ORC|NW|ACC73|FIL73", 10, "SMITH")),
                "param.default_ordeby = Front Desk\n");
            Assert.Equal("X9", t.Pid.f02_PatientIdExternal);
            Assert.Equal("Front Desk", t.Pid.ORC[0].GetField(10));
        }
    }

    /// <summary>074 ObdeLin: results with facility, order and producer fields rewritten.</summary>
    public class ObdeLinTests
    {
        private const string Type = "prineTia.Translator.ObdeLin.QuaritoObdeLin, prineTia.Translator.ObdeLin";

        [Fact]
        public void J074_1_FacilitiesOrdersAndProducerRewritten_AlsoWhenSentAgainAfterALinkDrop()
        {
            // ORC-12 ends in an extra last component, and OBX-15 lists the lab with a phone in
            // component 8 and a contact in component 9.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Pv1, Seg(M.Orc, 12, "DOC1^HOUSE^GREG^^^^^NPPES"), M.Obr,
                Seg(M.Obx, 15, "LAB1^Main Lab^1 Lab Rd^^Labtown^ST^54321^555-1000^Dr Smith")), dropFirst_: true);
            // MSH-4 takes the value given with 18 in PID, and MSH-6 takes the fourth component of
            // PV1-3.
            Assert.Equal("ACCT77", t.Msg.GetField(4));
            Assert.Equal("MAINFAC", t.Msg.GetField(6));
            var orc = t.Pid.ORC[0];
            Assert.Equal("RE", orc.f01_OrderControl);
            Assert.Equal("FIL1", orc.f02_PlacerOrderNumber);
            // The last component of ORC-12 is cleared but its separators stay, and components 8
            // and 9 of OBX-15 swap places.
            Assert.Equal("DOC1^HOUSE^GREG^^^^^", orc.GetField(12));
            Assert.Equal("LAB1^Main Lab^1 Lab Rd^^Labtown^ST^54321^Dr Smith^555-1000", orc.OBR[0].OBX[0].GetField(15));
            Assert.Equal(kvStatusCode.NORMAL, t.Status.StatusCode);
        }

        [Fact]
        public void J074_1_MessageWithoutVisit_IsNotSent_ErrorReported()
        {
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, M.Obr), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
        }
    }

    /// <summary>075 GarveDor: results with facility fields, order control and placer number rewritten.</summary>
    public class GarveDorTests
    {
        private const string Type = "prineTia.Translator.GarveDor.QuaritoGarveDor, prineTia.Translator.GarveDor";

        [Fact]
        public void J075_1_FacilitiesOrderControlAndPlacerRewritten()
        {
            var t = Outbound(Type, M.Oru);
            Assert.Equal("ACCT77", t.Msg.GetField(4));
            Assert.Equal("MAINFAC", t.Msg.GetField(6));
            Assert.Equal("RE", t.Pid.ORC[0].f01_OrderControl);
            Assert.Equal("FIL1", t.Pid.ORC[0].f02_PlacerOrderNumber);
            // The whole output is compared, so apart from MSH-4, MSH-6, ORC-1 and ORC-2 every
            // character of Oru must pass through.
            Assert.Equal(M.Oru.Replace("LIS|LAB|EMR|CLINIC", "LIS|ACCT77|EMR|MAINFAC").Replace("ORC|NW|ACC1", "ORC|RE|FIL1"), t.Out);
        }

        [Fact]
        public void J075_1_MessageWithoutVisit_IsNotSent_ErrorReported()
        {
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Orc, M.Obr), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
        }
    }

    /// <summary>077 TelteTro: messages sanitised, codes mapped to TelteTro codes.</summary>
    public class TelteTroTests
    {
        private const string Type = "prineTia.Translator.TelteTro.QuaritoTelteTro, prineTia.Translator.TelteTro";

        [Fact]
        public void J077_1_Sanitised_CodesMapped_Audited()
        {
            // Codes map to words here: SPO becomes SPOUSE and OTH becomes OTHER, while sex U
            // becomes N and race AA becomes B.
            var t = Outbound(Type, M.Oru.Replace("DOE^JANE", "DOE\t^JANE"));
            Assert.Equal("DOE^JANE^Q", t.Pid.GetField(5));
            Assert.Equal("N", t.Pid.f08_sex);
            Assert.Equal("B^Black", t.Pid.GetField(10));
            Assert.Equal("SPOUSE", t.Pid.GTX.GetField(11));
            Assert.Equal("OTHER", t.Pid.INX[0].GetField(17));
            t.AssertAudited("12345", "ACC1", "DOE,JANE Q");
        }

        [Fact]
        public void J077_1_MapsOff_CodesKept()
        {
            // With all three maps off and nothing to sanitise, the output equals the input
            // exactly.
            var t = Outbound(Type, M.Oru, params_: "param.xlate_relationship = false\nparam.xlate_sex = false\nparam.xlate_race = false\n");
            Assert.Equal(M.Oru, t.Out);
        }
    }

    /// <summary>078 TorroZa: results with corrected status, performing lab and the PDF report as Base64.</summary>
    public class TorroZaTests
    {
        private const string Type = "prineTia.Translator.TorroZa.QuaritoTorroZa, prineTia.Translator.TorroZa";

        [Fact]
        public void J078_1_CorrectedStatus_PerformingLab_PdfAsBase64()
        {
            string pdf = Convert.ToBase64String(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D });
            // The first request has a phone in OBR-17, lab LAB1 in OBR-24 and a note after its
            // result; the second carries a report OBX whose content comes from the ZEF that
            // follows.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Pv1, "ORC|RE|ACC78|FIL78",
                Seg("OBR|1|ACC78|FIL78|GLU^Glucose^L", 17, "555-0000", 24, "LAB1", 25, "F"), M.Obx, "NTE|1||Edited by: J. Smith",
                Seg("OBR|2|ACC78|FIL78|PDFReport^Report^L", 25, "F"), Seg("OBX|1|ED|PDFReport^Report^L||x|mg|||||F", 15, "LAB1"), "ZEF|1|" + pdf,
                "ZPS|1|LAB1|Main Lab|1 Lab Rd^^Labtown^ST^54321|555-1000|Contact|^SMITH^JANE|LAB1M|99D1234567"));
            var h = t.Msg;
            Assert.Equal("MAINFAC", h.GetField(6));
            Assert.Equal("AL", h.f15_AcceptAckType);
            Assert.Equal("", h.f16_ApplicationAckType);
            var orc = t.Pid.ORC[0];
            Assert.Equal("RE", orc.f01_OrderControl);
            Assert.Equal("FIL78", orc.f02_PlacerOrderNumber);
            var glu = orc.OBR[0];
            // Both ORC-2 and OBR-2 take the filler number FIL78, and OBR-17 is cleared.
            Assert.Equal("FIL78", glu.f02_PlacerOrderNumber);
            Assert.Equal("", glu.GetField(17));
            // Only the first request, the one followed by the NTE, has OBR-25 and its OBX-11 set
            // to C; the second keeps F.
            Assert.Equal("C", glu.f25_ResultStatus);
            Assert.Equal("C", glu.OBX[0].f11_ResultStatus);
            // OBR-20 is built from the matching ZPS in a different layout from 020: the first
            // address component only, then phone, contact, the joined name, ZPS-8 and ZPS-9.
            Assert.Equal("LAB1^Main Lab^1 Lab Rd^555-1000^Contact^JANE SMITH^LAB1M^99D1234567", glu.f20_Filler1);
            var report = orc.OBR[1].OBX[0];
            Assert.Equal("PDFReport^^", report.GetField(3));
            // OBX-3 keeps only its code with two empty components, OBX-5 wraps the ZEF-2 text in a
            // fixed four-component prefix, and OBX-6 and OBX-15 are cleared.
            Assert.Equal("Clinical^multipart^PDF^Base64^" + pdf, report.f05_ResultValues);
            Assert.Equal("", report.GetField(6));
            Assert.Equal("", report.GetField(15));
            Assert.Equal("F", orc.OBR[1].f25_ResultStatus);
            Assert.DoesNotContain("ZEF", t.Out);
            Assert.DoesNotContain("ZPS", t.Out);
        }

        [Fact]
        public void J078_1_RequestWithoutResults_ReportedAsErrorNotSent()
        {
            // The first request has no OBX under it, which makes the whole message an Error.
            var t = Outbound(Type, M.Msg(M.Msh, M.Pid, M.Pv1, "ORC|RE|ACC78|FIL78", "OBR|1|ACC78|FIL78|NA^Sodium^L", M.Obr, M.Obx), sent_: false);
            Assert.Equal(kvStatusCode.Error, t.Status.StatusCode);
        }
    }

    /// <summary>The parts that write HL7 timestamps in a 24-hour clock.</summary>
    public class Hl7ClockTests
    {
        [Theory]
        [InlineData("MitaLix.QuaritoMitaLix")]
        [InlineData("SolraLio.QuaritoSolraLio")]
        [InlineData("TalveNix.QuaritoTalveNix")]
        [InlineData("CureMdResults.QuaritoCureMdResults")]
        [InlineData("EpicResults.QuaritoEpicResults")]
        [InlineData("CybeVia.QuaritoCybeVia")]
        [InlineData("TelteTro.QuaritoTelteTro")]
        [InlineData("TorroZa.QuaritoTorroZa")]
        [InlineData("PgxOrders.QuaritoPgxOrders")]
        public void AckTimestampInA24HourClock(string type_)
        {
            // The text before the first dot is the namespace suffix, giving a name such as
            // prineTia.Translator.MitaLix.QuaritoMitaLix, prineTia.Translator.MitaLix.
            string ns = type_.Split('.')[0];
            // A lone PID with no header is rejected with AR, and the ack's MSH-7 must still begin
            // with the current hour in 24-hour form.
            var t = Inbound($"prineTia.Translator.{type_}, prineTia.Translator.{ns}", "PID|1\r");
            Assert.Equal("AR", t.Ack.MSA_Segment.f01_AcknowledgementCode);
            Assert.Equal(DateTime.Now.ToString("yyyyMMddHH"), t.Ack.GetField(7).Substring(0, 10));
        }
    }

    /// <summary>088 WellSkyOrders: orders from WellSky, priority and entered-by fixed.</summary>
    public class WellSkyOrdersTests
    {
        private const string Type = "prineTia.Translator.WellSkyOrders.QuaritoWellSkyOrders, prineTia.Translator.WellSkyOrders";

        [Fact]
        public void J088_1_PriorityAndEnteredByFixed_CodesMapped_Audited()
        {
            // The first OBR-27 has S in component 6 and the second has none; OBR-20 carries a
            // name, and IN1-17 is 8.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD^T||19700202|MALE", Seg("IN1|1|PLAN1|INS1|ACME", 17, "8"),
                "ORC|NW|ACC88|FIL88", Seg("OBR|1|ACC88||CBC", 20, "SMITH^JOHN", 27, "^^^^^S"), Seg("OBR|2|ACC88||BMP", 27, "^^^^^")));
            var orc = t.Pid.ORC[0];
            Assert.Equal("S", orc.OBR[0].f27_Priority);
            // An empty priority component defaults to R, and the OBR-20 name moves into ORC-10 one
            // component right; IN1-17 8 maps to OTH and MALE to M.
            Assert.Equal("R", orc.OBR[1].f27_Priority);
            Assert.Equal("^SMITH^JOHN", orc.GetField(10));
            Assert.Equal("M", t.Pid.f08_sex);
            Assert.Equal("OTH", t.Pid.INX[0].GetField(17));
            t.AssertAudited("555", "FIL88", "ROE,RICHARD T");
        }

        [Fact]
        public void J088_1_ShortPriorityIsRoutine_NameWithoutFirstNameLeavesEnteredBy()
        {
            // A bare S has no sixth component and so counts as routine R; an OBR-20 name without a
            // first name leaves ORC-10 KEEP as it was.
            var t = Inbound(Type, M.Orm("PID|1||555||ROE^RICHARD", Seg("ORC|NW|ACC88|FIL88", 10, "KEEP"),
                Seg("OBR|1|ACC88||CBC", 20, "SMITH", 27, "S")));
            Assert.Equal("R", t.Pid.ORC[0].OBR[0].f27_Priority);
            Assert.Equal("KEEP", t.Pid.ORC[0].GetField(10));
        }
    }
}
