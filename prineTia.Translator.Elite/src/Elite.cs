/*
 * Elite adapts an ASTM translator base by overriding three hooks: it logs each message sent to the
 * device, answers device queries from the routed message buffer, and rewrites incoming results.
 * Query answers are built by createQueryResponse and added to m_DeviceMsgQue. When nothing
 * matches, a bare storage with termination code "N" is queued instead. Results are edited in place
 * and the same storage is returned.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Elite
{
    public class Elite : xAstmTranslatorBase
    {
        public Elite(
            xModule         module_,
            xParamDictionary    params_,
            IPluginActivator    activator_) : base(module_, params_, activator_)
        {
        }
        
        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
            m_log.Debug4("Message Sent:\n" + AstmToString(msg_.Storage));
        }

        /// <summary>
        /// Reads the first patient and its first order from the entry, so both must exist and that
        /// order needs at least one specimen id. The request order is copied as the first order. It
        /// is followed by one new order per requested test, numbered from 1, each with the first
        /// specimen id, priority "R" and record type "O"; three tests give sequence numbers 1, 2
        /// and 3.
        /// </summary>
        xAstmStorage createQueryResponse(xAstmQueueEntry qe_)
        {
            var sto = new xAstmStorage ();
            sto.Header = new xAstmHeader (sto);
            var pat = new xAstmPatient (sto)
			{
				f03_PracticeId = qe_.Storage.Header.Patients [0].f03_PracticeId,
				f06_Patient = qe_.Storage.Header.Patients [0].f06_Patient,
				f07_MothersMaidenName = String.Empty,
				f08_DOB = qe_.Storage.Header.Patients[0].f08_DOB,
				f09_Sex = qe_.Storage.Header.Patients [0].f09_Sex,
                f26_Location = String.Empty
			};
            pat.TrimBlankFields = false;
			sto.Header.Patients.Add (pat);
			sto.Header.Patients [0].Orders.Add(qe_.Storage.Header.Patients[0].Orders[0]);
			var req = qe_.Storage.Header.Patients [0].Orders [0];

			int seq = 1;
			foreach (var itest in req.f05_TestIds) {
				var ord = new xAstmOrder (sto) {
					f02_SequenceNr = seq++,
					f03_SpecimenIds = new List<string> () { req.f03_SpecimenIds [0] },
					f05_TestIds = new xAstmSerializableList<xAstmTestInfo> () {
						new xAstmTestInfo (sto) {c04_TestCode = itest.c04_TestCode}
					},
					f06_Priorities = new List<string> () { "R" },
					f26_RecordType = "O",
                    TrimBlankFields = true,
                    f17_OrderingPhysician = new xAstmSerializableList<xAstmPhysicianInfo>()
	            	{
			            new xAstmPhysicianInfo(sto) { c01_ID = PhysicianToString(req, 30) },
	            	} 
				};
				sto.Header.Patients [0].Orders.Add (ord);
			}
            sto.Terminator.f03_TerminationCode = "N";
			return sto;
		}

        protected override void ProcessQuery(xAstmQuery query_)
        {
            bool gfound = false;

            // The patient id "ALL", in any letter case, answers with every buffered entry.
            // Otherwise the specimen id selects a single entry. Storage is replaced on clones, so
            // the buffered entries keep their own storage.
            if (query_.f03_StartingRangeId.c01_PatientId.ToUpper() == "ALL")
            { 
                var list = xAstmUtil.makeQueueList( m_RoutedMsgBuffer ).ConvertAll(e => e.Clone());
                foreach ( var item in list)
                { 
                    item.Storage = createQueryResponse(item);
                    m_DeviceMsgQue.Add( item );
                    gfound = true;
                }
            }
            else
            {
                var item = xAstmUtil.makeQueue(query_.f03_StartingRangeId.c02_SpecimenId,   m_RoutedMsgBuffer)?.Clone();
                if (item != null)
                {
                    item.Storage = createQueryResponse(item);
                    m_DeviceMsgQue.Add(item);
                    gfound = true;
                }
            }

            // With no match, an entry with an empty message id and termination code "N" is still
            // queued for the device.
            if ( !gfound )
            {
				var sto = new xAstmStorage ();
                sto.Terminator.f03_TerminationCode = "N";

                var item = new xAstmQueueEntry();
                item.MessageUid = Guid.Empty;
                item.ContainerXwmType = typeof (xwmOrder).AssemblyQualifiedName;
                item.Storage = sto;
                m_DeviceMsgQue.Add(item);
            }
        }

        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            foreach (var pat in storage_.Header.Patients)
            {
                foreach (var ord in pat.Orders)
                {
                    // Orders with action code "Q" and first specimen id "AR" are skipped entirely.
                    // Any other order sets patient type "00" on its patient.
                    if( ord.f12_ActionCode == "Q" &&
                        ord.f03_SpecimenIds[0] == "AR" )
                        continue;
                    pat.f36x_PatientType = "00";

                    foreach (var res in ord.Results)
                    {
                        var units = res.f05_Units;
                        string testcode = res.f03_TestIds[0].c04_TestCode;
                        // Units are appended to the first test code, so code "GLU" with units
                        // "mg/dL" becomes "GLU-mg/dL". Empty units leave the code unchanged.
                        if (!string.IsNullOrEmpty(units))
                        {
                            testcode = testcode + "-" + units;
                            res.f03_TestIds[0].c04_TestCode = testcode;
                        }
                    }
                }
            }

            return storage_;
        }
    }
}
