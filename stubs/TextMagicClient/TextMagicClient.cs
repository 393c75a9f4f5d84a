// Stand-in for the TextMagic REST client (TextMagicClient), which no registry here serves. It
// has the members 004 (ToSMS) calls. Instead of posting to the service it writes each message it
// is asked to send as a text file in an outbox folder a person can read: the folder named by the
// environment variable TEXTMAGIC_OUTBOX, else "textmagic-outbox" under the temp folder. Like the
// service it refuses a call without credentials or with a number that is not "+" and digits.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TextMagicClient.Client
{
    /// <summary>The account the calls are made for.</summary>
    public class Configuration
    {
        public static Configuration Default { get; set; } = new Configuration();

        public string Username { get; set; }
        public string Password { get; set; }
        public string BasePath { get; set; }
    }

    /// <summary>A call the service refused.</summary>
    public class ApiException : Exception
    {
        public int ErrorCode { get; }

        public ApiException(int errorCode_, string message_) : base(message_)
        {
            ErrorCode = errorCode_;
        }
    }
}

namespace TextMagicClient.Model
{
    /// <summary>A message to send: its text and the numbers (comma-separated) it goes to.</summary>
    public class SendMessageInputObject
    {
        public string Text { get; set; }
        public string Phones { get; set; }
    }
}

namespace TextMagicClient.Api
{
    using TextMagicClient.Client;
    using TextMagicClient.Model;

    public class TextMagicApi
    {
        private static int s_lastId;

        public static string Outbox =>
            Environment.GetEnvironmentVariable("TEXTMAGIC_OUTBOX") is string dir && dir.Length > 0
                ? dir : Path.Combine(Path.GetTempPath(), "textmagic-outbox");

        public void SendMessage(SendMessageInputObject body_)
        {
            var config = Configuration.Default;
            if (string.IsNullOrEmpty(config.Username) || string.IsNullOrEmpty(config.Password))
                throw new ApiException(401, "Error calling SendMessage: Unauthorized");
            if (string.IsNullOrEmpty(body_.Text))
                throw new ApiException(400, "Error calling SendMessage: text is empty");
            var phones = (body_.Phones ?? string.Empty).Split(',');
            var bad = phones.FirstOrDefault(p => p.Length < 2 || p[0] != '+' || !p.Skip(1).All(char.IsDigit));
            if (bad != null)
                throw new ApiException(400, "Error calling SendMessage: invalid phone number '" + bad + "'");
            int id = Interlocked.Increment(ref s_lastId);
            Directory.CreateDirectory(Outbox);
            File.WriteAllText(Path.Combine(Outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + id + ".txt"),
                "Account: " + config.Username + "\nTo: " + body_.Phones + "\n\n" + body_.Text + "\n");
        }
    }
}
