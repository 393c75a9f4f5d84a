/*
 * Posts an object as JSON to a server and wraps the reply in an ApiResult. SendClientResults
 * serializes the data, adds a fixed header, posts it to the route under the given base URL and
 * parses the reply body as JSON whatever the status code. Success codes return the whole JSON text
 * as the message. Any exception, such as a connection failure, the 999-second timeout or a body
 * that is not JSON, becomes a failed result carrying the exception message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace prineTia.ReportPortal {
    public class ApiResult {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Parsed reply body; stays null when the call ended in the exception path.
        /// </summary>
        public JToken json { get; set; }
    }

    public class PostToHttps {
        public static async Task<ApiResult> SendClientResults(object data_, string url_, string requestUri_ = "api/refresh-report") {
            try {
                using (var http = new HttpClient { BaseAddress = new Uri(url_), Timeout = TimeSpan.FromSeconds(999) }) {
                    var content = new StringContent(JsonConvert.SerializeObject(data_), Encoding.UTF8, "application/json");
                    content.Headers.Add("X-WPDS-TOKEN", "token");
                    var response = await http.PostAsync(requestUri_, content);
                    using (var streamReader = new StreamReader(await response.Content.ReadAsStreamAsync())) {
                        using (JsonReader reader = new JsonTextReader(streamReader)) {
                            var serializer = new JsonSerializer();
                            var json = serializer.Deserialize<JToken>(reader);
                            if (response.IsSuccessStatusCode) {
                                return new ApiResult { Success = true, Message = json.ToString(), json = json };
                            }
                            // For error replies the message joins the reply's title and detail
                            // fields; a missing field adds nothing, so the message can be just a
                            // space.
                            return new ApiResult {
                                Success = false,
                                Message = json.Value<string>("title") + " "
                                    + json.Value<string>("detail"),
                                json = json
                            };
                        }
                    }
                }

            } catch (Exception __ex) {
                return new ApiResult { Success = false, Message = "Failed to connect to the Server. Exception: " + __ex.Message };
            }
        }
    }
}
