/*
 * Prepares ASTM traffic for one instrument link by overriding three translator hooks. Queued
 * outbound messages are edited in place: delimiters, header fields and specimen type are changed,
 * and physician data is dropped. A query is answered by finding a routed message by specimen id
 * and rebuilding its storage as a reply, or by queueing an empty stub. Incoming results are cloned
 * and rejected when no patient record is present. Both outbound paths use the same two delimiter
 * fields.
 */
using System;
using System.Collections.Generic;

using prineTia.Framework;

namespace prineTia.Translator.ToshoAIA
{
    public class ToshoAIA : xAstmTranslatorBase
    {
        /// <summary>
        /// Component and escape delimiters are written onto every storage this translator sends,
        /// both queued orders and query replies.
        /// </summary>
        private char ComponentDelimiter = '!';
        private char EscapeDelimiter = '~';

        public ToshoAIA(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Edits the queued storage in place. It indexes the first patient and that patient's first
        /// order, so at least one of each must be present. Any further patients or orders are left
        /// unchanged.
        /// </summary>
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
           msg_.Storage.ComponentDelimiter = ComponentDelimiter;
           msg_.Storage.EscapeDelimiter = EscapeDelimiter;

           msg_.Storage.Header.f12_ProcessingID = "P";
           msg_.Storage.Header.f13_Version = "LIS2-2A";

           msg_.Storage.Header.Patients[0].TrimBlankFields = true;

           msg_.Storage.Header.Patients[0].FormatDateTime_f08 = "yyyyMMdd";

           // Putting an empty list here removes any physician entries from the outgoing patient
           // record.
           msg_.Storage.Header.Patients[0].f14_Physicians = new xAstmSerializableList<xAstmPhysicianInfo>();
           msg_.Storage.Header.Patients[0].f36x_PatientType = String.Empty;

           msg_.Storage.Header.Patients[0].Orders[0].f04_InstumentSpecimenIds = new List<String>();
           msg_.Storage.Header.Patients[0].Orders[0].f12_ActionCode = "N";

           msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c02_SpecimenSource = String.Empty;
           // The specimen type must not be null, because it is upper-cased before the match.
           string spectype = msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType;
           string specDest = String.Empty;
           // The match ignores case. For example, "bld" becomes "Whole blood". Any code not listed
           // leaves specDest empty, so the outgoing specimen type is blanked.
           switch (spectype.ToUpper())
           {
              case "BLD": specDest = "Whole blood"; break;
              case "SRM": specDest = "Serium"; break;
              case "CSF": specDest = "CSF"; break;
              case "URN": specDest = "Urine"; break;
              case "AMN": specDest = "Amnio Fluid"; break;
              case "ORL": specDest = "Oral Fluid"; break;
              case "PLA": specDest = "Plasma"; break;
           }
           msg_.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType = specDest;

           msg_.Storage.Terminator.f03_TerminationCode = "N";
           // Logging runs after every edit, so the logged text matches what is sent.
           m_log.Debug4("Message Sent:\n"+AstmToString(msg_.Storage));
        }

        /// <summary>
        /// Builds a new reply storage from the first patient of the found entry. It copies the
        /// practice id, date of birth and sex, and truncates the last and first names to 16
        /// characters. Every order is cloned into the reply with its specimen type set to "Sp.1".
        /// </summary>
        private xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
               xAstmStorage storage = new xAstmStorage(); 
               storage.Header = new xAstmHeader(storage);
               storage.ComponentDelimiter = ComponentDelimiter;
               storage.EscapeDelimiter = EscapeDelimiter;


               xAstmPatient patient = new xAstmPatient(storage);
               xAstmPatient patient_val = qe_.Storage.Header.Patients[0];
               patient.f03_PracticeId = patient_val.f03_PracticeId;
                
               patient.f06_Patient = new xAstmPatientInfo(storage)
               {
                   c01_LastName = patient_val.f06_Patient.c01_LastName.Trunicate(16),
                   c02_FirstName = patient_val.f06_Patient.c02_FirstName.Trunicate(16)
               };

               patient.f08_DOB = patient_val.f08_DOB;
               patient.f09_Sex = patient_val.f09_Sex;

               patient.TrimBlankFields = true;
               patient.FormatDateTime_f08 = "yyyyMMdd";

               foreach (xAstmOrder order in patient_val.Orders)
               {
                   xAstmOrder replyOrder = new xAstmOrder(storage);
                   replyOrder = order.Clone(storage, true);

                   replyOrder.f16_SpecimenDescriptor.c01_SpecimenType = "Sp.1";
                   patient.Orders.Add(replyOrder);
                }
               
                    
                // add the patient to the storage
               storage.Header.Patients.Add(patient);
                  
               storage.Terminator.f03_TerminationCode = "N";

               return storage;
        }
       
        /// <summary>
        /// The query's starting-range specimen id is the key for looking up a waiting routed
        /// message. When an entry is found, a clone of it has its storage replaced by the rebuilt
        /// reply and is queued for the device.
        /// </summary>
        protected override void ProcessQuery(xAstmQuery query_)
        {
           bool foundResults = false;

           xAstmQueueEntry qe = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer)?.Clone();
           if (qe != null)
           {   
               qe.Storage = createQueryResponse(qe);
               m_DeviceMsgQue.Add(qe);
               foundResults = true;
           }

           // When nothing is waiting, a stub entry answers the query.
           if (!foundResults)
           {
               // create a stub (empty) response
               xAstmStorage storage = new xAstmStorage();

               // The stub has an empty Guid, the order container type and an empty storage, so the
               // device still receives an answer.
               xAstmQueueEntry newentry = new xAstmQueueEntry();
               newentry.MessageUid = System.Guid.Empty;
               newentry.ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName;
               newentry.Storage = storage;
               m_DeviceMsgQue.Add(newentry);
           }
        }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            // Cloning happens before the try block, so an exception thrown while cloning is not
            // caught here.
            xAstmStorage storage = storage_.Clone();

            try
            {
                // A result with no patients, or an exception during this check, is logged and
                // returns null.
                if (storage_.Header.Patients.Count == 0)
                {
                    m_log.Error("ASTM Message received with no Patient Segment");
                    return null;
                }
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.Message);
                storage = null;
            }


            return storage;
        }
    }
}
