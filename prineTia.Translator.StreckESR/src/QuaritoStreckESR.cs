/*
 * Converts analyzer printouts, which arrive as raw bytes, into xAstm result messages.
 * ReceiveMessage passes each incoming message to the HandleMessage overload that matches its
 * runtime type. A run request asks the connector to open a resource, and open and close
 * notifications set and clear the resource uid. Data bytes build up in a shared
 * xStreckESRParseState, which cuts them into one frame per printout. Each frame becomes a header,
 * patient, order and result record, which is serialized and posted to the parent for routing to
 * the data server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using prineTia.Framework;

namespace prineTia.Translator.StreckESR
{
    public class QuaritoStreckESR : xTranslatorBase
    {
        /// <summary>
        /// Keeps unframed bytes between xmDataAvailable calls, so a printout split across several
        /// messages is still put back together.
        /// </summary>
        private xStreckESRParseState m_ps = new xStreckESRParseState();
        /// <summary>
        /// Uid of the currently open resource, or Guid.Empty before opening and after closing.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        public QuaritoStreckESR(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {

        }
        protected override void InitializeTranslator()
        {

        }
        protected override void DestroyTranslator()
        {

        }
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes overload resolution happen at run time on the message's
            // actual type; a message type with no matching HandleMessage overload raises a runtime
            // binder exception here.
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Analyzer,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(msg);
        }
        void HandleMessage(xmRun xm_)
        {
            // Only posts the open request; the uid is recorded when an xmResourceOpen message is
            // handled.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2("HandleMessage(xmConnected)");

            m_ResourceUid = xm_.ResourceUid;
        }
        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }
        void HandleMessage(xmDataAvailable xm_)
        {
            m_log.Debug2("HandleMessage(xmDataAvailable)");

            // New bytes are appended before framing, so the loop below sees any leftover partial
            // printout followed by this chunk.
            m_ps.AppendData(xm_.Data);

            // Each printout in the buffer is handled in turn.
            prineTia.Framework.PacketBuffer pb;
            // GetFrame returns null once no complete terminator remains, and the partial tail
            // stays buffered for the next call.
            while ((pb = m_ps.GetFrame()) != null)
            {
                var out_bytes = Generate_xAstm(pb);

                // A null result means the conversion threw and was logged. The frame has already
                // been removed from the buffer, so it is dropped, and the state reset below is
                // skipped.
                if (out_bytes == null)
                    continue;

                xwmResults wm = new xwmResults()
                {
                    SendingEntityUidType = kvKey.Module,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.All,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.xAstm,
                    BinaryBlob = out_bytes.GetRangeCopy(0, out_bytes.Length)
                };

                // Wraps the results message so it is routed from this module to the configured
                // data server uid.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
                // Back in None, the next GetFrame first discards bytes up to and including the
                // next newline before it looks for a terminator.
                m_ps.parseState = xParseState.None;
            }

        }
        void HandleMessage(xmError xm_)
        {
            m_log.Error(xm_.Message);
        }



        private string getSampleID(List<string> lines)
        {
            string sample_id = string.Empty;

            if (lines[0].Contains("****"))
            {
                int index = lines[3].IndexOf(':') + 1;
                sample_id = lines[3].Substring(index);
            }
            else
            {
                int index = lines[5].IndexOf(':') + 1;
                sample_id = lines[5].Substring(index);
            }

            return sample_id;
        }

        private string getResult(List<string> lines)
        {

            string result = string.Empty;

            if (lines[0].Contains("****"))
            {
                int index = lines[5].IndexOf(':') + 1;
                result = lines[5].Substring(index);
            }
            else
            {
                int index = lines[7].IndexOf(':') + 1;
                result = lines[7].Substring(index);
            }

            return result;
        }

        /*
* get datetime format from config params
*/
        private DateTime getDateTime(List<string> lines)
        {
            string datetime_string = string.Empty;
            DateTime datetime = DateTime.MinValue;

            string date_format = m_params.ParamString("run_date_format", "");
            string time_format = m_params.ParamString("run_time_format", "");

            // If either format parameter is missing, the result is DateTime.MinValue and the lines
            // are not read.
            if (date_format.Length == 0 || time_format.Length == 0)
            {
                return datetime;
            }

            // The prefix taken from the line has the length of the combined pattern. For example,
            // "dd/MM/yyyy" and "HH:mm" give a 16-character pattern, so the first 16 characters are
            // parsed; a shorter line makes Substring throw.
            string dateTimeFormat = date_format + " " + time_format;

            if (lines[0].Contains("****"))
            {
                datetime_string = lines[1].Substring(0, dateTimeFormat.Length);
            }
            else
            {
                datetime_string = lines[3].Substring(0, dateTimeFormat.Length);
            }

            if (!DateTime.TryParseExact(datetime_string, dateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetime))
            {
                // Text that does not match the pattern falls back to the current local time
                // instead of failing the frame.
                datetime = DateTime.Now;
            }

            return datetime;
        }


        private PacketBuffer Generate_xAstm(PacketBuffer pb)
        {

            var msg = pb.GetRangeCopyAsString(0, pb.Length);
            char[] charArray = msg.ToCharArray();
            // Reversing the whole string makes vals list the frame's lines from last to first,
            // each with its characters reversed, and the get helpers count their indexes from that
            // end.
            Array.Reverse(charArray);
            string pb_str = new string(charArray);

            List<string> vals = new List<string>(pb_str.Split('\n'));

            try
            {
                xAstmStorage xa = new xAstmStorage();

                // setup header
                xAstmHeader header = xa.Header;
                header.f12_ProcessingID = "P";
                header.f05_SenderId.Add("StreckESR");
                header.f14_Timestamp = DateTime.Now;

                // Builds one patient, one order and one result per frame; the sample id is used as
                // the practice, lab and specimen id.
                xAstmPatient patient = new xAstmPatient(xa);
                header.Patients.Add(patient);

                string sampleID = getSampleID(vals);
                patient.f03_PracticeId = sampleID;
                patient.f04_LabId = sampleID;

                xAstmOrder order = new xAstmOrder(xa);
                patient.Orders.Add(order);

                order.f03_SpecimenIds.Add(sampleID);


                order.f05_TestIds.Add (new xAstmTestInfo(xa) { c04_TestCode = "ESR" });
                order.f06_Priorities.Add("R");
                order.f12_ActionCode = "N";
                order.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                // The result's completion time below reuses this value, so both timestamps come
                // from the same getDateTime call.
                order.f23_ResultsReportTimestamp = getDateTime(vals);
                order.f26_RecordType = "F";


                // A separate test info for the result record, carrying both code and name; the one
                // on the order has only the code.
                xAstmTestInfo tInfo = new xAstmTestInfo(xa);
                {
                    tInfo.c04_TestCode = "ESR";
                    tInfo.c02_TestName = "ESR";
                }

                xAstmResult xr = new xAstmResult(xa);

                {
                    xr.f03_TestIds.Add(tInfo);
                    xr.f04_ResulValues.Add(getResult(vals));
                    xr.f09_ResultStatus = "F";
                    xr.f13_CompletedTimestamp = order.f23_ResultsReportTimestamp;
                    order.Results.Add(xr);
                }

                PacketBuffer pb_out = new PacketBuffer();
                xa.Serialize(pb_out);
                return pb_out;
            }
            catch(Exception e)
            {
                // Any exception while reading lines or building records, such as an index past the
                // end of vals, is logged and null is returned, and the caller skips it.
                m_log.Error(e.Message);
            }
            return null;
        }

    }

}
