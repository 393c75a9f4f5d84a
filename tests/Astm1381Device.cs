using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>The device's side of ASTM E1381, played on a DevicePlayer: frames built here, not by the framework.</summary>
    public static class Astm1381Device
    {
        public static byte[] Frame(int fn_, string text_, bool last_ = true)
        {
            var body = Encoding.ASCII.GetBytes(fn_ % 8 + text_).Concat(new byte[] { (byte)(last_ ? 3 : 0x17) }).ToArray();
            return new byte[] { 2 }.Concat(body).Concat(Encoding.ASCII.GetBytes((body.Sum(b => b) % 256).ToString("X2") + "\r\n")).ToArray();
        }

        /// <summary>Sends an ASTM message: ENQ, one frame per record, EOT; each answer must be ACK.</summary>
        public static void Send(DevicePlayer dev_, string astm_)
        {
            dev_.Send(new byte[] { 5 });
            Assert.Equal(6, dev_.TakeUntil(6).Last());
            int fn = 1;
            foreach (var record in astm_.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                dev_.Send(Frame(fn++, record + "\r"));
                Assert.Equal(new byte[] { 6 }, dev_.TakeUntil(6));
            }
            dev_.Send(new byte[] { 4 });
        }

        /// <summary>Receives an ASTM message from the host: waits for its ENQ, ACKs it and each frame, up to EOT; returns the frames' text.</summary>
        public static string Receive(DevicePlayer dev_, int seconds_ = 30)
        {
            Assert.Equal(5, dev_.TakeUntil(5, seconds_).Last());
            dev_.Send(new byte[] { 6 });
            var text = new StringBuilder();
            for (; ; )
            {
                if (dev_.WaitForBytes(1, seconds_).FirstOrDefault() == 4)
                {
                    dev_.TakeUntil(4);
                    break;
                }
                var chunk = dev_.TakeUntil(10, seconds_);
                int stx = Array.IndexOf(chunk, (byte)2);
                text.Append(Encoding.ASCII.GetString(chunk, stx + 2, chunk.Length - stx - 7));
                dev_.Send(new byte[] { 6 });
            }
            return text.ToString();
        }
    }
}
