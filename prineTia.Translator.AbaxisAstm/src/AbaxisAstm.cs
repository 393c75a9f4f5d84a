/*
 * Rewrites parsed ASTM result messages: each order's first specimen ID becomes its patient's
 * practice ID, and when trim_code is true (the default) test codes, statuses and values are
 * normalised. A message with no patient, or one that throws, is logged and dropped by returning
 * null. Device queue entries and queries are ignored.
 */
using System;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.AbaxisAstm
{
    public class AbaxisAstm : xAstmTranslatorBase
    {
        public AbaxisAstm(xModule module_, xParamDictionary params_, IPluginActivator activator_ = null)
            : base(module_, params_, activator_)
        {
        }

        protected override void ProcessDeviceQueDerived(xAstmQueueEntry msg_)
        {
        }
        protected override void ProcessQuery(xAstmQuery query_)
        {
        }
        protected override xAstmStorage ProcessResult(xAstmStorage storage_)
        {
            try
            {
                // we need at least one patient segment
                if (storage_.Header.Patients.Count == 0)
                {
                    m_log.Error("ASTM Message received with no Patient Segment");
                    return null;
                }

                string accnum = string.Empty;
                foreach (var patient in storage_.Header.Patients)
                {
                    // accnum is reset for every patient, so each order takes the practice ID of
                    // the patient that contains it.
                    accnum = patient.f03_PracticeId;

                    foreach (var order in patient.Orders)
                    {
                        // Only the first specimen ID is replaced. An empty array throws and ends
                        // in the catch below.
                        order.f03_SpecimenIds[0] = accnum;

                        // Remove the "Result units"
                        if (m_params.ParamBool("trim_code", "true"))
                        {
                            // Status and value cleanup are also inside this flag, so trim_code
                            // false leaves results untouched.
                            foreach (var res_rec in order.Results)
                            {
                                // Remove the "Result units"
                                foreach (var test_id in res_rec.f03_TestIds)
                                {
                                    // Keeps the text before the first space, e.g. "GLU mg/dL"
                                    // becomes "GLU".
                                    string[] tokens = test_id.c04_TestCode.Split(' ');
                                    test_id.c04_TestCode = tokens[0];
                                }
                                // Adjust result status
                                res_rec.f09_ResultStatus = "F";

                                // trim spaces and star characters from result valuee
                                string rs = res_rec.f04_ResulValues[0];
                                // Stars become spaces so Trim removes them at the ends, e.g. "
                                // *5.2*" gives "5.2". A star inside the value leaves a space.
                                rs = rs.Replace('*', ' ');
                                res_rec.f04_ResulValues[0] = rs.Trim();
                                
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.Message);
                // Dropping the whole message matches the no-patient case above.
                storage_ = null;
            }

            return storage_;
        }
    }
}
