/*
 * Sends one HTML email over SMTP using the settings in HostInfo and reports the outcome instead of
 * throwing. SendEmail builds an SmtpClient with a 30-second timeout and credentials from the
 * host's user name and password. It uses that same user name as the sender address, turns SSL on
 * or off from the ssl flag and sends synchronously.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace prineTia.ReportPortal {
    public class ToEmail {
        public class SendEmailRespones {
            public bool Success { get; set; }

            public string ErrorMessage { get; set; }
        }

        public class HostInfo {
            public string SmtpHost { get; set; }
            public string UserName { get; set; }
            public string PassWord { get; set; }
            public int Port { get; set; }
            public bool ssl { get; set; }
        }

        public static SendEmailRespones SendEmail(HostInfo host, string toEmail_, string subject_, string body_) {
            // Returned only when Send completes; every failure path builds a new response instead.
            var response = new SendEmailRespones { Success = true, ErrorMessage = string.Empty };
            try {
                var client = new SmtpClient {
                    Host = host.SmtpHost,
                    Port = host.Port,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Credentials = new NetworkCredential(host.UserName, host.PassWord),
                    Timeout = 30000
                };

                var msg = new MailMessage(host.UserName, toEmail_, subject_, body_);
                msg.IsBodyHtml = true;
                client.EnableSsl = host.ssl;
                client.Send(msg);

                return response;
            } catch (ObjectDisposedException __exc) {
                return new SendEmailRespones { Success = false, ErrorMessage = __exc.Message };
            } catch (SmtpFailedRecipientException __exl) {
                return new SendEmailRespones { Success = false, ErrorMessage = __exl.Message };
            } catch (SmtpException __exs) {
                return new SendEmailRespones { Success = false, ErrorMessage = __exs.Message };
            } catch (System.InvalidOperationException __ex) {
                return new SendEmailRespones { Success = false, ErrorMessage = __ex.Message };
            } catch (Exception __e) {
                return new SendEmailRespones { Success = false, ErrorMessage = __e.Message };
            }
        }
    }
}
