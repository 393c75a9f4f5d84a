/*
 * Sends a text message through the SMS client library and reports the result as a
 * SendTextResponse. SendSMS writes the user name, API key and base address into the library's
 * shared default configuration before creating the API object, so those values stay set after the
 * call.
 */
using System;

namespace prineTia.ReportPortal {
    public class ToSMS {
        public class SendTextResponse {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
        }

        public static SendTextResponse SendSMS(string username_, string api_key_, string phone_, string message_) {
            var response = new SendTextResponse { Success = true, ErrorMessage = string.Empty };
            TextMagicClient.Client.Configuration.Default.Username = username_;
            TextMagicClient.Client.Configuration.Default.Password = api_key_;
            TextMagicClient.Client.Configuration.Default.BasePath = "https://rest.textmagic.com";
            var txm = new TextMagicClient.Api.TextMagicApi();
            try {
                var body = new TextMagicClient.Model.SendMessageInputObject {
                    Text = message_,
                    Phones = "+1" + SanitizePhone(phone_)
                };
                txm.SendMessage(body);
                return response;
            } catch (Exception __e) {
                response = new SendTextResponse { Success = false, ErrorMessage = __e.Message };
                return response;
            }
        }

        /// <summary>
        /// Throws on a null phone; SendSMS calls it inside its try, so that becomes a failed
        /// response.
        /// </summary>
        private static string SanitizePhone(string phone_) {
            return phone_.Replace("-", "").Replace("(", "").Replace(")", "");
        }
    }
}
