/*
 * Translates HL7 messages from a connected device into ASTM result packets for a data server.
 * Inbound messages whose type contains "ORU" are acknowledged straight away on the connector, then
 * converted into one ASTM packet per patient that has an order. Each packet is wrapped in a
 * results wire message and posted to the parent, routed from this module to the data server.
 * Device info requests are answered from the module's own identity.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.SDB2400
{
    public class SDB2400 : xHl7TranslatorBase
    {
        public SDB2400(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(
            module_,
            params_,
            activator_)
        {
        }

        /// <summary>
        /// Builds the descriptor from the module's uid, name and description, posts it to the
        /// parent and also returns it to the caller.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Device,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(xm);
            return xm;
        }

        /// <summary>
        /// Any message type containing "ORU" as a substring matches, such as "ORU^R01". Other
        /// message types get no acknowledgement and post nothing. Returns false in every case.
        /// </summary>
        protected override bool ProcessInBound(xHL7Storage storage)
        {
            if (storage.Header.f09_MessageType.Contains("ORU"))
            {
                // The acknowledgement goes out before conversion, so the sender is acknowledged
                // even when conversion yields no packets or fails.
                SendAck(storage);
                var astmOut = HL7toAstmResults(storage);
                foreach (var pb in astmOut)
                {
                    // send cbc results
                    var xw = new xwmResults
                    {
                        SendingEntityUidType = kvKey.Engine,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.QUARITODataServer,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,
                        BlobType = kvKey.Astm,
                        BinaryBlob = pb.GetRangeCopy(0, pb.Length)
                    };

                    m_log.Debug4("Posting ASTM Packet to DataServer");
                    // The results message is carried inside a routed wire message addressed from
                    // this module to the data server uid held in the configuration.
                    var rxm = new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xw);
                    PostToParent(rxm);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an HL7 ACK for the given message and writes its wire form to the connector
        /// identified by m_ResourceUid.
        /// </summary>
        private void SendAck(xHL7Storage inStorage)
        {
            var ack = new xHL7Storage();
            var header = new xHL7Header(ack);
            ack.Header = header;
            
            // The delimiters are copied from the incoming message so the acknowledgement is
            // serialized with the same separators the sender used.
            ack.EscapeDelimiter = inStorage.EscapeDelimiter;
            ack.FieldDelimiter = inStorage.FieldDelimiter;
            ack.SubComponentDelimiter = inStorage.SubComponentDelimiter;
            ack.RepeatDelimiter = inStorage.RepeatDelimiter;
            ack.ComponentDelimiter = inStorage.ComponentDelimiter;
            ack.RecordDelimiter = inStorage.RecordDelimiter;


            // Receiving application and facility are fixed strings; they do not come from the
            // incoming header.
            header.f05_ReceivingApplication = new xHL7DH(ack) {NameSpaceID = "H60"};
            header.f06_ReceivingFacility = new xHL7DH(ack) {NameSpaceID = "EDANLAB"};
            header.f07_Timestamp = DateTime.Now;
            header.f09_MessageType = "ACK";
            // The incoming control id is echoed here and in MSA-2 so the sender can match this ACK
            // to its message.
            header.f10_MessageControlId = inStorage.Header.f10_MessageControlId;
            header.f11_ProcessingId = "P";
            header.f12_VersionId = "2.4";
            header.f15_AcceptAckType = String.Empty;
            header.f16_ApplicationAckType = string.Empty;

            var msa = new xHL7MSA(ack);
            header.MSA_Segment = msa;
            // "AA" is the HL7 application-accept code; it is sent whatever the message contained.
            msa.f01_AcknowledgementCode = "AA";
            msa.f02_MessageControlId = inStorage.Header.f10_MessageControlId;

            var pb = new PacketBuffer();
            ack.SerializeToWireFormat(pb);

            WriteDataToConnector(m_ResourceUid, pb);
        }

        //  This is used to convert the HL7 stream coming from the SDB2400 to the
        //  ASTM stream coming from the Sysmex, we use what fields we have from the HL7 and default
        //  the other values we dont get.
        private List<PacketBuffer> HL7toAstmResults(xHL7Storage storage_)
        {
            m_log.Debug2($"Converting HL7 to ASTM");
            var rvs = new List<PacketBuffer>();

            try
            {
                // Each patient yields a separate ASTM storage with its own header, so each packet
                // holds exactly one patient.
                foreach (var patient in storage_.Header.Patients)
                {
                    // A patient without an order has no results to forward.
                    if (patient.OBR.Count == 0)
                    {
                        continue;
                    }

                    // The ASTM storage reuses the HL7 component, escape, field and repeat
                    // delimiters.
                    var astmo = new xAstmStorage
                    {
                        ComponentDelimiter = storage_.ComponentDelimiter,
                        EscapeDelimiter = storage_.EscapeDelimiter,
                        FieldDelimiter = storage_.FieldDelimiter,
                        RepeatDelimiter = storage_.RepeatDelimiter
                    };

                    var astmHeader = new xAstmHeader(astmo)
                    {
                        f05_SenderId = new List<string>() {storage_.Header.f03_SendingApplication.NameSpaceID},
                        f12_ProcessingID = storage_.Header.f11_ProcessingId,
                        f14_Timestamp = storage_.Header.f07_Timestamp.LocalDateTime
                    };
                    astmo.Header = astmHeader;

                    // Sequence number 1 is correct here because each packet holds only this one
                    // patient.
                    var astmPatient = new xAstmPatient(astmo)
                    {
                        f02_SequenceNr = 1,
                        f03_PracticeId = patient.f03_PatientIdInternal,
                        f06_Patient = new xAstmPatientInfo(astmo)
                        {
                            c01_LastName = patient.f05_Patient.c01_LastName,
                            c02_FirstName = patient.f05_Patient.c02_FirstName,
                            c03_Initial = patient.f05_Patient.c03_Initial
                        },
                        f08_DOB = patient.f07_DOB.LocalDateTime,
                        f09_Sex = patient.f08_sex,
                        f36x_PatientType = "00"
                    };
                    astmo.Header.Patients.Add(astmPatient);

                    // hard code the test code
                    var order = new xAstmOrder(astmo);
                    order.f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
                    order.f02_SequenceNr = 1;
                    order.f05_TestIds.Add(new xAstmTestInfo(astmo)
                    {
                        c04_TestCode = "CBC",
                        c02_TestName = "Complete Blood Count"
                    });
                    // Only the first OBR is read; any further orders for the patient and their
                    // observations are not converted.
                    order.f06_Priorities.Add(patient.OBR[0].f05_Priority);
                    order.f03_SpecimenIds.Add(patient.OBR[0].f20_Filler1);
                    order.f07_RequestedOrderedTimestamp =
                        patient.OBR[0].f06_RequestedTimeStamp.LocalDateTime;
                    order.f08_SpecimenCollectionTimestamp =
                        patient.OBR[0].f07_CollectedTimeStamp.LocalDateTime;
                    // Record type and report time are set here, when the packet is built, not
                    // taken from the HL7 message.
                    order.f26_RecordType = "F";
                    order.f23_ResultsReportTimestamp = DateTime.Now;

                    astmPatient.Orders.Add(order);
                    var j = 1;
                    // One ASTM result is produced per OBX under the first OBR, numbered from 1:
                    // three observations give sequence numbers 1, 2 and 3.
                    foreach (var result in patient.OBR[0].OBX)
                    {
                        var r = new xAstmResult(astmo)
                        {
                            f02_SequenceNr = j
                        };

                        var ti = new xAstmTestInfo(astmo)
                        {
                            c04_TestCode = result.f04_ObservationSubIn,
                            c02_TestName = result.f04_ObservationSubIn
                        };

                        var values = new List<string>();
                        // Each result carries a single value, the OBX result value string.
                        values.Add(result.f05_ResultValues);

                        // The post-increment assigns the current j and then advances it for the
                        // next observation.
                        var r1 = new xAstmResult(astmo)
                        {
                            f02_SequenceNr = j++,
                            f03_TestIds = new xAstmSerializableList<xAstmTestInfo>()
                                {
                                    new xAstmTestInfo(astmo)
                                    {
                                        c04_TestCode
                                            = result.f04_ObservationSubIn,
                                        c02_TestName
                                            = result.f04_ObservationSubIn
                                    }
                                },
                            f04_ResulValues = values,
                            f05_Units = result.f06_Units.c01_Identifier + result.f06_Units.c02_Text,
                            f11_PerformingTech = result.f16_ObserverId.c03_FirstName,
                            f13_CompletedTimestamp = order.f23_ResultsReportTimestamp
                        };

                        order.Results.Add(r1);
                    }

                    var pb = new PacketBuffer();
                    // Serializing the whole storage writes the header, the patient, the order and
                    // its results into one packet.
                    astmo.Serialize(pb);

                    rvs.Add(pb);
                }

                // Returns one ASTM packet per patient with an order. An empty patient list gives an
                // empty list, so nothing is posted.
                return rvs;
            }
            catch (Exception e)
            {
                // On any exception only the stack trace is logged. The empty list then replaces
                // any packets already built, so nothing from this message is posted.
                m_log.Error($"Exception: {e.StackTrace}");
                return new List<PacketBuffer>();
            }
        }
    }
}
