using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>
    /// A translator that talks HL7 v2 over MLLP with an outside system (EMR, HIS, LIS interface).
    /// Inbound: each message from the outside system is read into an xHL7Storage, handed to
    /// ProcessInBound, then (if that says so) mapped, translated (TranslateStorage) and sent to the
    /// data server, results (ORU/OUL) as xwmInboundResults and all else as xwmOrder; the outside
    /// system gets an ACK (AA), or AR/AE when the message cannot be read or translated. A message
    /// the part takes itself (ProcessInBound false) gets no ACK from the base.
    /// Outbound: each HL7 message the data server routes to the module is kept on disk, made
    /// ready by ProcessDeviceQueDerived (by default mapped and translated), sent one at a time,
    /// and reported to the data server when the outside system acknowledges it. A message made
    /// ready with params for the connector (m_tpmparams: a file's name) goes out as plain text and
    /// is done when the connector has written it; one the part delivered itself (m_MessageSent)
    /// is done when the part, or the connector it wrote to, reports it sent (onPacketSent).
    /// The maps (m_mapRace, m_mapRelationship, m_mapSex, m_mapPriority) replace a value found as a
    /// key by the key's value: PID-10 (first component of each race), PID-8, GT1-11 and IN1-17
    /// (first component), OBR-5.
    /// Params: create_audit_entry (false), audit_limit (500).
    /// </summary>
    public abstract class xHl7TranslatorBase : xTranslatorBase
    {
        private const int AckTimeoutSeconds = 30;
        private const int ReconnectSeconds = 5;

        protected xHL7Impl m_xHL7Impl = new xHL7Impl();

        protected xParamDictionary m_mapRace = new xParamDictionary();
        protected xParamDictionary m_mapRelationship = new xParamDictionary();
        protected xParamDictionary m_mapSex = new xParamDictionary();
        protected xParamDictionary m_mapPriority = new xParamDictionary();

        /// <summary>The resource (connection) outbound messages are written to.</summary>
        protected Guid m_ResourceUid = Guid.Empty;

        protected DiskBackedSyncList<AuditQueEntry> m_AuditQueue;
        protected DiskBackedSyncList<AuditQueEntry> m_AuditFile;
        protected int m_AuditLimit = 500;
        protected bool m_CreateAuditEntry;

        private DiskBackedSyncList<xHL7LogEntry> m_RoutedMsgBuffer;
        private xHL7LogEntry m_InFlight;
        private xHL7Storage m_InFlightStorage;
        private DateTime m_InFlightSince;
        private DateTime m_LastConnect = DateTime.MinValue;
        private ThreadProcImpl m_TickThread;
        /// <summary>The link the inbound message in ProcessInBound came in on (its ACK goes there).</summary>
        private Guid m_InboundResourceUid;

        /// <summary>Params handed to the connector with the message in the making (set by TranslateStorage).</summary>
        protected xParamDictionary m_tpmparams;
        /// <summary>Set by a part that delivered the message in the making itself; the base then writes nothing.</summary>
        protected bool m_MessageSent;
        /// <summary>The message in flight is done when its packet is sent (no ACK comes).</summary>
        private bool m_AwaitPacketSent;

        /// <summary>Posted to itself once a second, so the outbound queue moves on the translator's thread.</summary>
        private class xmDeviceQueTick : xmMessageBase
        {
            public xmDeviceQueTick(Guid sourceId) : base(sourceId) { }
        }

        protected xHl7TranslatorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #region Hooks
        protected virtual void InitializeHl7Translator() { }
        protected virtual void DestroyHl7Translator() { }
        protected abstract xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_);

        /// <summary>The part's own changes to a message, either way; errors go to storage_.ErrorList.</summary>
        protected virtual xHL7Storage TranslateStorage(xHL7Storage storage_) => storage_;

        /// <summary>A message from the outside system; false if the part sends it on itself (or not at all).</summary>
        protected virtual bool ProcessInBound(xHL7Storage storage_) => true;

        /// <summary>The message to send to the outside system for a queued entry; null sends nothing.</summary>
        protected virtual xHL7Storage ProcessDeviceQueDerived(xHL7LogEntry msg_) => TranslateAndValidateStorage(msg_.Storage);

        /// <summary>Audits a message that was sent or received (only with create_audit_entry).</summary>
        protected virtual void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            var patient = storage_?.Header?.Patients.FirstOrDefault();
            var orc = patient?.ORC.FirstOrDefault();
            string name = patient == null ? string.Empty : patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", patient?.f03_PatientIdInternal, orc?.f02_PlacerOrderNumber, name, m_AuditLimit, status_);
        }

        /// <summary>Audits a message through CreateAnAuditEntry (with create_audit_entry); an audit that fails does not stop the message's status.</summary>
        private void Audit(xHL7Storage storage_, kvStatusCode status_)
        {
            if (!m_CreateAuditEntry)
                return;
            try
            {
                CreateAnAuditEntry(storage_, status_);
            }
            catch (Exception e_)
            {
                m_log.Error("Audit of message {0} failed: {1}", storage_?.Header?.f10_MessageControlId, e_.Message);
            }
        }

        /// <summary>Audits the text of a message as it went out or came in (only with create_audit_entry).</summary>
        protected virtual void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
        #endregion Hooks

        #region Translation
        /// <summary>Applies the maps, then the part's TranslateStorage.</summary>
        protected xHL7Storage TranslateAndValidateStorage(xHL7Storage storage_)
        {
            if (storage_?.Header == null)
                return storage_;
            ApplyMaps(storage_);
            return TranslateStorage(storage_);
        }

        private void ApplyMaps(xHL7Storage storage_)
        {
            foreach (var patient in storage_.Header.Patients)
            {
                MapField(patient, 8, m_mapSex, false);
                MapField(patient, 10, m_mapRace, true);
                if (patient.GTX != null)
                    MapField(patient.GTX, 11, m_mapRelationship, true);
                foreach (var insurance in patient.INX)
                    MapField(insurance, 17, m_mapRelationship, true);
                foreach (var obr in patient.OBR.Concat(patient.ORC.SelectMany(o => o.OBR)))
                    MapField(obr, 5, m_mapPriority, false);
            }
        }

        /// <summary>Replaces field n (or the first component of each repetition) by its mapped value.</summary>
        private static void MapField(xHL7SegmentBase segment_, int field_, xParamDictionary map_, bool firstComponent_)
        {
            if (map_ == null || map_.Count == 0)
                return;
            if (!firstComponent_)
            {
                if (map_.TryGetValue(segment_.GetField(field_), out var mapped))
                    segment_.SetField(field_, mapped);
                return;
            }
            var reps = segment_.GetRepeats(field_);
            for (int rep = 0; rep < reps.Length; rep++)
                if (map_.TryGetValue(segment_.GetComponent(field_, 1, rep), out var mapped))
                    segment_.SetComponent(field_, 1, mapped, rep);
        }

        /// <summary>
        /// Cleans every field of the message: characters below space and DEL are dropped. (The
        /// callers also pass shrinkFileName_; nothing here depends on it yet.)
        /// </summary>
        public void SanitizeAll(xHL7Storage storage_, bool shrinkFileName_)
        {
            if (storage_?.Header == null)
                return;
            foreach (var segment in storage_.Header.AllSegments().ToList())
                for (int n = segment == storage_.Header ? 3 : 1; n < 1000; n++)
                {
                    string raw = segment.GetField(n);
                    string clean = new string(raw.Where(c => c >= ' ' && c != '\x7F').ToArray());
                    if (clean != raw)
                        segment.SetField(n, clean);
                }
        }
        #endregion Translation

        #region Plugin
        protected sealed override void InitializeTranslator()
        {
            string db = ConfigDb.Instance.DatabaseDir;
            m_CreateAuditEntry = m_params.ParamBool("create_audit_entry", "false");
            m_AuditLimit = m_params.ParamInt("audit_limit", "500");
            m_AuditQueue = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(db, ModuleName + "-audit.db"));
            m_AuditFile = new DiskBackedSyncList<AuditQueEntry>(m_log, Path.Combine(db, ModuleName + "-auditfile.db"));
            m_AuditQueue.ReadFromDisk();
            m_AuditFile.ReadFromDisk();
            m_RoutedMsgBuffer = new DiskBackedSyncList<xHL7LogEntry>(m_log, Path.Combine(db, ModuleName + "-hl7queue.db"));
            m_RoutedMsgBuffer.ReadFromDisk();
            OnPacketSent += uid_ =>
            {
                if (!m_AwaitPacketSent)
                    return;
                onPacketSent(uid_);
                ProcessDeviceQue();
            };
            InitializeHl7Translator();
            m_TickThread = ThreadProcImpl.CreateThread("Hl7Tick-" + ModuleName, exit_ =>
            {
                while (!exit_.WaitOne(1000))
                    Post(new xmDeviceQueTick(ModuleUid));
            });
        }

        protected sealed override void DestroyTranslator()
        {
            m_TickThread?.Stop();
            m_TickThread?.WaitForExit(5000);
            DestroyHl7Translator();
            LinkState = eLinkState.Down;
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_) => ConnectToResource();

        private void HandleMessage(xmDeviceInfoReq xm_) => PostToParent(ProcessDeviceInfoReq(xm_));

        private void ConnectToResource()
        {
            m_LastConnect = DateTime.Now;
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Up;
            ProcessDeviceQue();
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_xHL7Impl.Reset(xm_.ResourceUid);
            if (xm_.ResourceUid != m_ResourceUid)
                return;
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Down;
            // What was in flight is sent again on the next link.
            m_InFlight = null;
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError te && (te.ResourceUid == Guid.Empty || te.ResourceUid == m_ResourceUid))
            {
                m_log.Warning("Link: {0} {1}", te.TransportError, te.Message);
                if (te.ResourceUid == m_ResourceUid)
                    m_ResourceUid = Guid.Empty;
                LinkState = eLinkState.Down;
                m_InFlight = null;
            }
            else
                PostToParent(xm_);
        }

        private void HandleMessage(xmDeviceQueTick xm_)
        {
            if (LinkState == eLinkState.Down || (LinkState == eLinkState.Connecting && m_ResourceUid == Guid.Empty))
            {
                if ((DateTime.Now - m_LastConnect).TotalSeconds >= ReconnectSeconds)
                    ConnectToResource();
                return;
            }
            ProcessDeviceQue();
        }
        #endregion Plugin

        #region Inbound
        private void HandleMessage(xmDataAvailable xm_)
        {
            foreach (var text in m_xHL7Impl.Append(xm_.ResourceUid, xm_.Data))
                ProcessHl7Text(xm_.ResourceUid, text);
        }

        private void ProcessHl7Text(Guid resourceUid_, string text_)
        {
            var storage = m_xHL7Impl.NewStorage();
            if (!storage.Deserialize(text_))
            {
                m_log.Warning("Not an HL7 message: {0}", text_);
                SendAck(resourceUid_, null, "AR", "No MSH segment");
                return;
            }
            var msa = storage.Header.MSA_Segment;
            if (msa != null && (storage.Header.f09_MessageType.StartsWith("ACK") || m_InFlight != null && msa.f02_MessageControlId == m_InFlightStorage.Header.f10_MessageControlId))
            {
                ProcessAck(storage);
                return;
            }
            if (m_CreateAuditEntry)
                CreateFileAuditEntry(text_, kvStatusCode.PENDING);
            m_InboundResourceUid = resourceUid_;
            bool forward = ProcessInBound(storage);
            m_InboundResourceUid = Guid.Empty;
            if (!forward)
                return;
            xHL7Storage translated;
            try
            {
                translated = TranslateAndValidateStorage(Copy(storage));
            }
            catch (Exception e_)
            {
                translated = storage;
                storage.ErrorList.Add(e_.Message);
            }
            if (translated == null || translated.ErrorList.Count > 0)
            {
                string errors = translated == null ? "Message not translated" : string.Join("; ", translated.ErrorList);
                m_log.Error("Inbound message {0} not sent: {1}", storage.Header.f10_MessageControlId, errors);
                Audit(storage, kvStatusCode.Error);
                SendAck(resourceUid_, storage, "AE", errors);
                return;
            }
            SendToDataServer(translated);
            Audit(translated, kvStatusCode.Success);
            SendAck(resourceUid_, storage, "AA");
        }

        /// <summary>Sends a message to the data server: results as xwmInboundResults, all else as xwmOrder.</summary>
        private void SendToDataServer(xHL7Storage storage_)
        {
            var blob = PacketEncoding.GetBytes(storage_.Text());
            string type = storage_.Header.f09_MessageType;
            xwmBlobMessage xwm = type.StartsWith("ORU") || type.StartsWith("OUL")
                ? new xwmInboundResults { BlobType = kvKey.PacketBuffer_ID }
                : (xwmBlobMessage)new xwmOrder { BlobType = kvKey.Data_Handle };
            xwm.SendingEntityUidType = kvKey.Module;
            xwm.SendingEntityUid = ModuleUid;
            xwm.RecipientEntityUid = ConfigDb.Instance.QuaritoDataServerUid;
            xwm.SourceDeviceUid = ModuleUid;
            xwm.BinaryBlob = blob;
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xwm));
        }

        private void SendAck(Guid resourceUid_, xHL7Storage in_, string code_, string text_ = null)
        {
            var ack = m_xHL7Impl.MakeAck(in_, code_, text_);
            WriteDataToConnector(resourceUid_, m_xHL7Impl.Frame(ack.Serialize()));
        }

        /// <summary>A part's own ACK of storage_ (AA, or AE with text_ when error_), on the link it came in on.</summary>
        protected void SendHL7Ack(xHL7Storage storage_, bool error_ = false, string text_ = null)
        {
            SendAck(m_InboundResourceUid != Guid.Empty ? m_InboundResourceUid : m_ResourceUid, storage_, error_ ? "AE" : "AA", text_);
        }
        #endregion Inbound

        #region Outbound
        /// <summary>HL7 from the data server (or another module) for the outside system: kept on disk until sent.</summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (!(xm_.xwmMessage is xwmBlobMessage blob))
                return;
            var storage = m_xHL7Impl.NewStorage();
            if (!storage.Deserialize(PacketEncoding.GetString(blob.BinaryBlob ?? new byte[0])))
            {
                SendStatusMessage(blob.MessageUid, kvStatusCode.Error, "Not an HL7 message", kvErrorCode.InvalidMessage);
                return;
            }
            m_RoutedMsgBuffer.Add(new xHL7LogEntry
            {
                MessageUid = blob.MessageUid,
                Timestamp = DateTime.Now,
                ContainerXwmType = typeof(xHL7LogEntry).AssemblyQualifiedName,
                Storage = storage
            });
            ProcessDeviceQue();
        }

        /// <summary>A copy of a message, for a translation that must leave the message itself as it is.</summary>
        private xHL7Storage Copy(xHL7Storage storage_)
        {
            var copy = new xHL7Storage { DateTimeFormat = storage_.DateTimeFormat };
            copy.Deserialize(storage_.Text());
            return copy;
        }

        /// <summary>Sends the oldest queued message when the link is up and nothing waits for an ACK.</summary>
        private void ProcessDeviceQue()
        {
            if (m_InFlight != null)
            {
                if ((DateTime.Now - m_InFlightSince).TotalSeconds < AckTimeoutSeconds)
                    return;
                m_log.Warning("No ACK for message {0}; sending it again", m_InFlight.MessageUid);
                m_InFlight = null;
            }
            if (m_ResourceUid == Guid.Empty)
                return;
            var entry = m_RoutedMsgBuffer.Find(e => true).FirstOrDefault();
            if (entry == null)
                return;
            xHL7Storage storage;
            m_tpmparams = null;
            m_MessageSent = false;
            m_AwaitPacketSent = false;
            // In flight while the part makes it ready, so a part that delivers it reports it sent.
            m_InFlight = entry;
            m_InFlightStorage = entry.Storage;
            try
            {
                storage = ProcessDeviceQueDerived(new xHL7LogEntry { MessageUid = entry.MessageUid, Timestamp = entry.Timestamp, ContainerXwmType = entry.ContainerXwmType, Storage = Copy(entry.Storage) });
            }
            catch (Exception e_)
            {
                storage = entry.Storage;
                storage.ErrorList.Add(e_.Message);
            }
            if (m_InFlight != entry)
            {
                ProcessDeviceQue();
                return;
            }
            m_InFlight = null;
            if (storage == null)
            {
                m_RoutedMsgBuffer.Remove(entry);
                SendStatusMessage(entry.MessageUid, kvStatusCode.NORMAL, "Message consumed by the translator");
                return;
            }
            if (storage.ErrorList.Count > 0)
            {
                m_RoutedMsgBuffer.Remove(entry);
                Audit(storage, kvStatusCode.Error);
                SendStatusMessage(entry.MessageUid, kvStatusCode.Error, string.Join("; ", storage.ErrorList), kvErrorCode.DataError);
                return;
            }
            string text = storage.Text();
            m_InFlight = entry;
            m_InFlightStorage = storage;
            m_InFlightSince = DateTime.Now;
            m_AwaitPacketSent = m_MessageSent || m_tpmparams != null;
            if (m_MessageSent)
                return;
            if (m_CreateAuditEntry)
                CreateFileAuditEntry(text, kvStatusCode.PENDING);
            if (m_tpmparams != null)
                WriteDataToConnector(m_ResourceUid, new PacketBuffer(PacketEncoding.GetBytes(text), false), m_tpmparams);
            else
                WriteDataToConnector(m_ResourceUid, m_xHL7Impl.Frame(text));
        }

        /// <summary>The message in flight was delivered (written to a file, posted, handed over): reported and taken off the queue.</summary>
        protected void onPacketSent(Guid packetUid_)
        {
            var entry = m_InFlight;
            if (entry == null)
                return;
            m_InFlight = null;
            m_AwaitPacketSent = false;
            m_RoutedMsgBuffer.Remove(entry);
            Audit(m_InFlightStorage, kvStatusCode.Success);
            SendStatusMessage(entry.MessageUid, kvStatusCode.NORMAL, "Message Successfully Sent");
        }

        /// <summary>The part finished the message in flight itself (m_MessageSent): reported sent, or failed with text_.</summary>
        protected void OnMessageComplete(bool success_, string text_)
        {
            var entry = m_InFlight;
            if (entry == null)
                return;
            m_InFlight = null;
            m_AwaitPacketSent = false;
            m_RoutedMsgBuffer.Remove(entry);
            Audit(m_InFlightStorage, success_ ? kvStatusCode.Success : kvStatusCode.Error);
            SendStatusMessage(entry.MessageUid, success_ ? kvStatusCode.NORMAL : kvStatusCode.Error, text_, success_ ? kvErrorCode.NONE : kvErrorCode.DataError);
        }

        /// <summary>The outside system's answer to the message in flight: AA/CA sent, anything else refused.</summary>
        private void ProcessAck(xHL7Storage ack_)
        {
            if (m_InFlight == null || ack_.Header.MSA_Segment.f02_MessageControlId != m_InFlightStorage.Header.f10_MessageControlId)
            {
                m_log.Debug1("ACK for no message in flight: {0}", ack_.Header.MSA_Segment.f02_MessageControlId);
                return;
            }
            var entry = m_InFlight;
            var storage = m_InFlightStorage;
            m_InFlight = null;
            m_RoutedMsgBuffer.Remove(entry);
            string code = ack_.Header.MSA_Segment.f01_AcknowledgementCode;
            bool ok = code == "AA" || code == "CA";
            Audit(storage, ok ? kvStatusCode.Success : kvStatusCode.Error);
            if (ok)
                SendStatusMessage(entry.MessageUid, kvStatusCode.NORMAL, "Message Successfully Sent");
            else
                SendStatusMessage(entry.MessageUid, kvStatusCode.NotAcknowledged,
                    "Refused by the outside system (" + code + "): " + ack_.Header.MSA_Segment.GetComponent(3, 1), kvErrorCode.InvalidMessage);
            ProcessDeviceQue();
        }
        #endregion Outbound

        #region Sanitize
        /// <summary>A social security number as its digits alone ("123-45-6789" gives "123456789").</summary>
        protected string SanitizeSSN(string ssn_) => new string((ssn_ ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>An address with each of its lines, city, state and zip trimmed, inner runs of blanks made one.</summary>
        protected xHL7Address SanitizeAddress(xHL7Storage storage_, xHL7Address address_)
        {
            var a = address_ ?? new xHL7Address(storage_);
            a.c01_Address = CollapseBlanks(a.c01_Address);
            a.c02_Address2 = CollapseBlanks(a.c02_Address2);
            a.c03_City = CollapseBlanks(a.c03_City);
            a.c04_State = CollapseBlanks(a.c04_State);
            a.c05_Zip = CollapseBlanks(a.c05_Zip);
            return a;
        }

        /// <summary>A phone number as its digits ("(555) 123-4567" gives "5551234567"); formatted_ writes ten digits as (555)123-4567.</summary>
        protected xHL7PhoneInfo SanitizePhoneInfo(xHL7PhoneInfo phone_, bool formatted_)
        {
            if (phone_ == null)
                return null;
            string digits = new string(phone_.c01_PhoneNumber.Where(char.IsDigit).ToArray());
            if (formatted_ && digits.Length == 10)
                digits = "(" + digits.Substring(0, 3) + ")" + digits.Substring(3, 3) + "-" + digits.Substring(6);
            phone_.c01_PhoneNumber = digits;
            return phone_;
        }

        private static string CollapseBlanks(string text_) =>
            string.Join(" ", (text_ ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        #endregion Sanitize
    }
}
