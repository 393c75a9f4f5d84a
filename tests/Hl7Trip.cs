using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>
    /// One HL7 message sent through an HL7 part one way and read the other way: outbound from the
    /// data server to the outside system (played by Hl7Peer), or inbound from the outside system
    /// to the data server. The module runs with create_audit_entry on; its audits are read back
    /// from its files.
    /// </summary>
    internal sealed class Hl7Trip
    {
        /// <summary>The message that came out, or null if none did.</summary>
        public string Out;
        /// <summary>Outbound: what the module reported to the data server.</summary>
        public xwmStatus Status;
        /// <summary>Inbound: the acknowledgement the outside system got.</summary>
        public xHL7Header Ack;
        /// <summary>Inbound: the wire message the data server got.</summary>
        public xwmBlobMessage Received;
        public List<AuditQueEntry> Audit;
        public List<AuditQueEntry> FileAudit;

        public xHL7Header Msg => Hl7Kit.Parse(Out).Header;
        public xHL7Patient Pid => Msg.Patients[0];

        /// <summary>Sends hl7_ from the data server; with sent_ the outside system receives and acknowledges it (with dropFirst_, the second time, after it dropped the link at the first).</summary>
        public static Hl7Trip Outbound(string type_, string hl7_, bool sent_ = true, string params_ = "", bool dropFirst_ = false)
        {
            var trip = new Hl7Trip();
            Run(type_, params_, (h, peer, uid) =>
            {
                h.SendFromDataServer(uid, new xwmResults { BinaryBlob = PacketEncoding.GetBytes(hl7_) });
                if (dropFirst_)
                {
                    peer.Receive();
                    peer.Drop();
                }
                if (sent_)
                    trip.Out = peer.ReceiveAndAck();
                trip.Status = h.WaitFor<xwmStatus>();
            }, trip);
            return trip;
        }

        /// <summary>Sends hl7_ from the outside system; what an AA acknowledgement says went on is read at the data server.</summary>
        public static Hl7Trip Inbound(string type_, string hl7_, string params_ = "")
        {
            var trip = new Hl7Trip();
            Run(type_, params_, (h, peer, uid) =>
            {
                peer.Send(hl7_);
                trip.Ack = Hl7Kit.Parse(peer.Receive()).Header;
                if (trip.Ack.MSA_Segment.f01_AcknowledgementCode == "AA")
                {
                    trip.Received = h.WaitFor<xwmBlobMessage>();
                    trip.Out = Hl7Kit.Text(trip.Received);
                }
            }, trip);
            return trip;
        }

        private static void Run(string type_, string params_, Action<EngineHarness, Hl7Peer, Guid> act_, Hl7Trip trip_)
        {
            var uid = Guid.NewGuid();
            using (var peer = new Hl7Peer())
            using (var h = new EngineHarness())
            {
                h.Start(Hl7Kit.Module(uid, "hl7", type_, peer.Port, "param.create_audit_entry = true\n" + params_));
                act_(h, peer, uid);
                trip_.Audit = ReadAudit(Path.Combine(h.Dir, "db", "hl7-audit.db"));
                trip_.FileAudit = ReadAudit(Path.Combine(h.Dir, "db", "hl7-auditfile.db"));
            }
        }

        private static List<AuditQueEntry> ReadAudit(string path_)
        {
            var list = new DiskBackedSyncList<AuditQueEntry>(new Logger(new QuietContext()), path_);
            list.ReadFromDisk();
            return list.Find(e => true).ToList();
        }

        private class QuietContext : IProvideLoggerContext
        {
            public string CallerName => "test";
            public string LogDirectory => ".";
            public LL MaxLogLevel => LL.Error;
        }

        /// <summary>Checks the one audit of the message (who, which order, how it ended) and the audit of its text.</summary>
        public void AssertAudited(string mrn_, string accession_, string name_, kvStatusCode status_ = kvStatusCode.Success)
        {
            var a = Assert.Single(Audit);
            Assert.Equal(mrn_, a.Mrn);
            Assert.Equal(accession_, a.AccessionNumber);
            Assert.Equal(name_, a.PatientName);
            Assert.Equal(status_, a.Status);
            Assert.Equal(kvStatusCode.PENDING, Assert.Single(FileAudit).Status);
        }

        /// <summary>A segment's text with field n set to value (pairs n, value), e.g. Seg("OBR|1", 24, "LAB1").</summary>
        public static string Seg(string text_, params object[] fields_)
        {
            var f = text_.Split('|').ToList();
            for (int i = 0; i < fields_.Length; i += 2)
            {
                int n = (int)fields_[i];
                while (f.Count <= n)
                    f.Add(string.Empty);
                f[n] = (string)fields_[i + 1];
            }
            return string.Join("|", f);
        }
    }
}
