/*
 * Turns an inbound HL7 result into patient notifications. It reads the accession, the Base64 PDF
 * report, the cell phone and the email address from the first patient, then saves the PDF under
 * the configured root path. It posts the saved file name to the api/refresh-report endpoint of the
 * configured URL, texts the one-time code from the JSON reply to the phone, and emails the reply's
 * page URL and Base64 QR image. TranslateStorage and ProcessInBound run the same steps, and any
 * failing step throws into one catch that records the error and may send an error ack.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using prineTia.Framework;
using System.Xml.XPath;
using prineTia.ReportPortal;
using static prineTia.ReportPortal.ToEmail;
using static prineTia.ReportPortal.ToSMS;

namespace prineTia.Translator.MergePatientPortal
{
    //This Module takes in an HL7 message. 
    //It looks for the PDF report record and takes the Base64 encoded pdf.
    //Store the File and sends a request to the PortalMergeServer
    //On success, PortalMergeServer will send a result that contains a OneTime password, a url to the result page, and a base64 qr code.
    //This module will send a text to the Phone number and an email to the Email address provided.
    public class QuaritoMergePatientPortal : xHl7TranslatorBase
    {
        /// <summary>
        /// Used only to create the log file, which is closed again at once; later writes reopen the
        /// file by path.
        /// </summary>
        private FileStream m_fs;
        /// <summary>
        /// Set by CreateLogFile to a date-named subfolder of the configured log path.
        /// </summary>
        private string m_LogDirectory = string.Empty;
        /// <summary>
        /// Full path of the log file; while it stays empty, AddToLogFile writes nothing, so logging
        /// is off unless logfile_path was set at initialization.
        /// </summary>
        private string m_LogFile = string.Empty;
        public QuaritoMergePatientPortal(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Answers a device info request by describing this module as a translator, using the
        /// module's own uid, name and description.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable available = new xmDeviceInfoAvailable(ModuleUid);

            available.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return available;
        }

        /// <summary>
        /// Sets the HL7 date format to yyyyMMddHHmmss and prepares the log file, but only when a
        /// logfile_path parameter is present.
        /// </summary>
        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            if (!String.IsNullOrEmpty(m_params.ParamString("logfile_path", ""))) {
                //We have a log file
                CreateLogFile();
            }
        }

        /// <summary>
        /// Runs the whole pipeline for one message and always returns the same storage object,
        /// adding an entry to its ErrorList on failure. Completion is reported through
        /// m_MessageSent and OnMessageComplete on both paths.
        /// </summary>
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {

            try {
                // The accession comes from the first OBR found and also becomes part of the saved
                // file's name, so an empty value stops processing before anything is written.
                string sampleId = GetAccession(storage_);
                if (string.IsNullOrWhiteSpace(sampleId)) {
                    throw new Exception("Sample Accession cannot be empty");
                }

                var rootPath = m_params.ParamString(Parameters.root_path);
                if (string.IsNullOrWhiteSpace(rootPath)) {
                    throw new Exception("Root path cannot be empty");
                }

                // A null result means no OBX had value type PDF. Invalid Base64 makes the decode
                // throw instead, and that also ends in the catch.
                var pdf = GetPdf(storage_);
                if (pdf == null) {
                    throw new Exception("HL7 is missing a Report Record");
                }
                // Both contact values are checked before any file is written or message sent, so a
                // message that lacks either one causes no side effects.
                var phone = GetCellPhone(storage_);
                var email = GetEmailAddress(storage_);
                if (string.IsNullOrWhiteSpace(phone)) {
                    throw new Exception("Cannot send Text. Cell Phone number not specified");
                }
                if (string.IsNullOrWhiteSpace(email)) {
                    throw new Exception("Cannot send Email, No email address provided");
                }
                // The decoded bytes are stored under the root path with a pdf extension, and the
                // returned name is what the server is told about. An empty or whitespace return
                // counts as a write failure.
                var filename = WriteHashFile.CreateAndSave(pdf, rootPath, sampleId, "pdf");
                if (string.IsNullOrWhiteSpace(filename)) {
                    throw new Exception("Could not write a temporary file");
                }
                var file = new { fileName = filename };
                // The async post is waited on synchronously, so this thread blocks until the
                // server replies; the endpoint path is fixed while the base URL comes from
                // parameters.
                var result = PostToHttps.SendClientResults(file, m_params.ParamString(Parameters.url), "api/refresh-report").GetAwaiter().GetResult();
                if (!result.Success) {
                    throw new Exception(result.Message);
                }

                // These three reply fields feed the text and the email below; none of them is
                // checked for presence before use.
                string otp = result.json.Value<string>("otp");
                string pageUrl = result.json.Value<string>("reportPageUrl");
                string qrString = result.json.Value<string>("reportQrBase64");


                // Only the one-time code goes by text; the link and QR code go by email alone.
                string openingText = "Your report code is " + otp + ". Never share this code";
                string emailSubject = m_params.ParamString(Parameters.email_subject, "");
                if (string.IsNullOrWhiteSpace(emailSubject)) {
                    emailSubject = "Your Lab Results";
                }
                // Wraps the server's Base64 PNG as an inline data URI, so a qrString of abc yields
                // <img src="data:image/png;base64,abc"/>.
                string qrImgString = "<img src=\"data:image/png;base64," + qrString + "\"/>";
                string emailBody = m_params.ParamString(Parameters.email_body, "");
                if (string.IsNullOrWhiteSpace(emailBody)) {
                    emailBody = "To access your Lab Results, CLick on the Link below or copy the link into your Broswer.<br /> You may also scan the QrCode below.<br />";

                }
                // The page URL and QR image are always appended after the configured or default
                // body text, separated by line breaks and <br /> tags.
                emailBody += "\r\n\r\n" + pageUrl + "\r\n<br />\r\n" + qrImgString + "\r\n<br />\r\n";

                // The text is sent before the email, so an SMS failure means no email is
                // attempted, while an email failure leaves a text already delivered.
                var textResult = ToSMS.SendSMS(m_params.ParamString(Parameters.user_name), m_params.ParamString(Parameters.api_key), phone, openingText);
                if (!textResult.Success) {
                    throw new Exception(textResult.ErrorMessage);
                }
                var hostInfo = new HostInfo
                {
                    SmtpHost = m_params.ParamString(Parameters.email_server),
                    UserName = m_params.ParamString(Parameters.email_user),
                    PassWord = m_params.ParamString(Parameters.email_password),
                    Port = m_params.ParamInt(Parameters.email_port),
                    ssl = m_params.ParamBool(Parameters.ssl)
                };

                // SMTP settings all come from module parameters, including port and the ssl flag.
                SendEmailRespones emailResult = ToEmail.SendEmail(hostInfo, email, emailSubject, emailBody);
                if (!emailResult.Success) {
                    throw new Exception(emailResult.ErrorMessage);
                }
                // Here send_ack defaults to true, so a positive ack goes out after both deliveries
                // succeed unless the parameter turns it off.
                if (m_params.ParamBool("send_ack", "true")) {
                    SendHL7Ack(storage_);
                }
            }
            catch (Exception ex) {
                // The error is recorded on the storage first, then an error ack carrying the same
                // message is sent if acks are enabled.
                storage_.ErrorList.Add("Exception:\n" + ex.Message);
                if (m_params.ParamBool("send_ack", "true")) {
                    SendHL7Ack(storage_, true, ex.Message);
                }
                // Marks the message as handled even on failure; the false flag passed to
                // OnMessageComplete is what signals the error.
                m_MessageSent = true;
                OnMessageComplete(false, ex.Message);
                return storage_;
            }
            m_MessageSent = true;
            OnMessageComplete(true, "Successfully sent");
            return storage_;
        }

        /// <summary>
        /// Repeats the TranslateStorage pipeline but only logs on failure, defaults send_ack to
        /// false, and always returns false regardless of outcome.
        /// </summary>
        protected override bool ProcessInBound(xHL7Storage storage_)
        {
            StringBuilder sb = new StringBuilder();
            // The patient name starts the log line that is written only if a later step throws.
            sb.Append("Patient: " + storage_.Header.Patients[0].f05_Patient.c01_LastName + "," + storage_.Header.Patients[0].f05_Patient.c02_FirstName);
            try {
                string sampleId = GetAccession(storage_);
                if (string.IsNullOrWhiteSpace(sampleId)) {
                    throw new Exception("Sample Accession cannot be empty");
                }
                sb.AppendLine("Sample ID: " + sampleId);

                var rootPath = m_params.ParamString(Parameters.root_path);
                if (string.IsNullOrWhiteSpace(rootPath)) {
                    throw new Exception("Root path cannot be empty");
                }

                var pdf = GetPdf(storage_);
                if (pdf == null) {
                    throw new Exception("HL7 is missing a Report Record");
                }
                var phone = GetCellPhone(storage_);
                var email = GetEmailAddress(storage_);
                if (string.IsNullOrWhiteSpace(phone)) {
                    throw new Exception("Cannot send Text. Cell Phone number not specified");
                }
                if (string.IsNullOrWhiteSpace(email)) {
                    throw new Exception("Cannot send Email, No email address provided");
                }
                var filename = WriteHashFile.CreateAndSave(pdf, rootPath, sampleId, "pdf");
                if (string.IsNullOrWhiteSpace(filename)) {
                    throw new Exception("Could not write a temporary file");
                }
                var file = new { fileName = filename };
                var result = PostToHttps.SendClientResults(file, m_params.ParamString(Parameters.url), "api/refresh-report").GetAwaiter().GetResult();
                if (!result.Success) {
                    throw new Exception(result.Message);
                }

                string otp = result.json.Value<string>("otp");
                string pageUrl = result.json.Value<string>("reportPageUrl");
                string qrString = result.json.Value<string>("reportQrBase64");


                string openingText = "Your report code is " + otp + ". Never share this code";
                string emailSubject = m_params.ParamString(Parameters.email_subject, "");
                if (string.IsNullOrWhiteSpace(emailSubject)) {
                    emailSubject = "Your Lab Results";
                }
                string qrImgString = "<img src=\"data:image/png;base64," + qrString + "\"/>";
                string emailBody = m_params.ParamString(Parameters.email_body, "");
                if (string.IsNullOrWhiteSpace(emailBody)) {
                    emailBody = "To access your Lab Results, CLick on the Link below or copy the link into your Broswer.<br /> You may also scan the QrCode below.<br />";

                }
                emailBody += "\r\n\r\n" + pageUrl + "\r\n<br />\r\n" + qrImgString + "\r\n<br />\r\n";

                var textResult = ToSMS.SendSMS(m_params.ParamString(Parameters.user_name), m_params.ParamString(Parameters.api_key), phone, openingText);
                if (!textResult.Success) {
                    throw new Exception(textResult.ErrorMessage);
                }
                var hostInfo = new HostInfo
                {
                    SmtpHost = m_params.ParamString(Parameters.email_server),
                    UserName = m_params.ParamString(Parameters.email_user),
                    PassWord = m_params.ParamString(Parameters.email_password),
                    Port = m_params.ParamInt(Parameters.email_port),
                    ssl = m_params.ParamBool(Parameters.ssl)
                };

                SendEmailRespones emailResult = ToEmail.SendEmail(hostInfo, email, emailSubject, emailBody);
                if (!emailResult.Success) {
                    throw new Exception(emailResult.ErrorMessage);
                }
                // Unlike TranslateStorage, acks here are sent only when send_ack is explicitly
                // set.
                if (m_params.ParamBool("send_ack", "false")) {
                    SendHL7Ack(storage_);
                }
            }
            catch (Exception ex) {
                // The failure reason is appended to the patient and sample text and written as an
                // [ERROR] line.
                sb.Append(ex.Message);
                AddToLogFile(sb, true);
                storage_.ErrorList.Add("Exception:\n" + ex.Message);
                if (m_params.ParamBool("send_ack", "false")) {
                    SendHL7Ack(storage_, true, ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the email address from the second component of the first patient's address field.
        /// </summary>
        private string GetEmailAddress(xHL7Storage storage)
        {
            //Map Zero --> Email address
            return storage.Header.Patients[0].f11_Address.c02_Address2;
        }
        /// <summary>
        /// Reads the cell number from the first component of the first patient's home phone field.
        /// </summary>
        private string GetCellPhone(xHL7Storage storage)
        {
            //Map Zero --> Phone Number
            return storage.Header.Patients[0].f13_HomePhone.c01_PhoneNumber;
        }

        /// <summary>
        /// Returns the filler order number of the very first OBR under the first ORC that has one;
        /// later orders are never looked at.
        /// </summary>
        private string GetAccession(xHL7Storage storage)
        {
            foreach (var orc in storage.Header.Patients[0].ORC) {
                foreach (var obr in orc.OBR) {
                    // Returns inside the loop, so only the first OBR is used; if there are no ORC
                    // or OBR entries the result is empty.
                    return obr.f03_FillerOrderNumber;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Searches every OBX under every order of the first patient and decodes the first one
        /// whose value type is exactly PDF.
        /// </summary>
        private byte[] GetPdf(xHL7Storage storage)
        {
            foreach (var orc in storage.Header.Patients[0].ORC) {
                foreach (var obr in orc.OBR) {
                    foreach (var obx in obr.OBX) {
                        if (obx.f02_ValueType == "PDF") {
                            return Convert.FromBase64String(obx.f05_ResultValues);
                        }
                    }
                }
            }
            // Null tells callers that no report record was present.
            return null;
        }

        /// <summary>
        /// Appends one line of the form time:[ERROR]:text or time:[SUCCESS]:text, with the time in
        /// the general date and long time format of the current culture.
        /// </summary>
        private void AddToLogFile(StringBuilder sb_, bool error_ = false)
        {
            if (string.IsNullOrEmpty(m_LogFile)) {
                return;
            }
            // The timestamp is taken when the line is written, not when processing started.
            var message = DateTime.Now.ToString("G");
            var errorFlag = error_ ? "[ERROR]" : "[SUCCESS]";
            message = message + ":" + errorFlag + ":";
            message = message + sb_.ToString() + Environment.NewLine;
            File.AppendAllText(m_LogFile, message);
        }

        /// <summary>
        /// Creates a date-named folder under the configured path, then creates the log file named
        /// yyyyMMdd.log directly in that configured path.
        /// </summary>
        private void CreateLogFile()
        {
            var path = m_params.ParamString("logfile_path", "");
            if (string.IsNullOrWhiteSpace(path)) {
                return;
            }

            m_LogDirectory = System.IO.Path.Combine(path, DateTime.Now.ToString("yyyyMMdd"));
            if (!Directory.Exists(m_LogDirectory)) {
                Directory.CreateDirectory(m_LogDirectory);
            }
            // 3) create fileName
            var fileName = DateTime.Now.ToString("yyyyMMdd") + ".log";
            m_LogFile = Path.Combine(path, fileName);
            // File.Create overwrites an existing file, so each initialization starts that day's
            // log empty.
            m_fs = File.Create(m_LogFile);
            m_fs.Close();
        }
    }
}
