/*
 * Tests of the framework's E1381 link with no socket involved: the test class is itself the link's
 * callback. Frames the link sends land in m_sent, and decoded messages land in m_received. Device
 * feeds bytes in as if read from the instrument, and Host takes the link's output in the order it
 * was sent. The constructor marks the link connected, and xUnit builds a new instance for each
 * test, so every list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>The E1381 link rules: checksums, frame numbers, NAK and resend, records split over frames, contention.</summary>
    public class Astm1381LinkTests : IAstm1381Callback
    {
        /// <summary>
        /// Each entry is one send, either a control character as a single byte or a whole frame; it
        /// is locked on both sides because Host polls it while the link writes to it.
        /// </summary>
        private readonly List<byte[]> m_sent = new List<byte[]>();
        private readonly List<xAstmStorage> m_received = new List<xAstmStorage>();
        private readonly List<xAstmStorage> m_done = new List<xAstmStorage>();
        private readonly xAstm1381Impl m_link = new xAstm1381Impl();

        public Astm1381LinkTests()
        {
            m_link.Initialize(this);
            m_link.AstmLinkState = eAstmLinkState.CONNECTED;
        }

        void IAstm1381Callback.SendToDevice(eAstmControlChar val_) { lock (m_sent) m_sent.Add(new[] { (byte)val_ }); }
        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_) { lock (m_sent) m_sent.Add(pb_.GetRangeCopy(0, pb_.Length)); }
        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_) => m_received.Add(storage_);
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_) => m_done.Add(storage_);
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_) { }
        /// <summary>
        /// Only errors are logged, and no log directory is given.
        /// </summary>
        ILogger IAstm1381Callback.ProvideLogger() => new Logger(new TestContext());
        string IAstm1381Callback.ProvideModuleName() => "link";

        private class TestContext : IProvideLoggerContext
        {
            public string CallerName => "link";
            public string LogDirectory => null;
            public LL MaxLogLevel => LL.Error;
        }

        private void Device(params byte[] data_) => m_link.HandleNewData(new PacketBuffer(data_));
        /// <summary>
        /// Splits a_ into two reads at cut_, so that reassembly of a frame is exercised.
        /// </summary>
        private void Device(byte[] a_, int cut_) { Device(a_.Take(cut_).ToArray()); Device(a_.Skip(cut_).ToArray()); }

        /// <summary>The next thing the host sends, within a few seconds.</summary>
        private byte[] Host()
        {
            // 100 tries 50 ms apart give about five seconds before the TimeoutException.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
                lock (m_sent)
                    if (m_sent.Count > 0)
                    {
                        var b = m_sent[0];
                        m_sent.RemoveAt(0);
                        return b;
                    }
            throw new TimeoutException("The host sent nothing");
        }

        [Fact]
        public void ReceivedFramesAreCheckedByChecksumAndNumber()
        {
            // ENQ (5) opens the device's transmission, and the link answers with ACK (6).
            Device(5);
            Assert.Equal(new byte[] { 6 }, Host());
            Device(Astm1381Device.Frame(1, "H|\\^&\r"), 4);                     // a frame in two reads
            Assert.Equal(new byte[] { 6 }, Host());
            var bad = Astm1381Device.Frame(2, "P|1|PID\r");
            // Flips the low bit of the second checksum character, since a frame ends in two
            // checksum characters, CR and LF.
            bad[bad.Length - 3] ^= 1;                                             // checksum off by one
            Device(bad);
            Assert.Equal(new byte[] { 0x15 }, Host());
            Device(Astm1381Device.Frame(3, "P|1|PID\r"));                         // frame number skipped
            Assert.Equal(new byte[] { 0x15 }, Host());
            Device(Astm1381Device.Frame(2, "P|1|PID\r"));
            Assert.Equal(new byte[] { 6 }, Host());
            Device(Astm1381Device.Frame(2, "P|1|PID\r"));                         // sent again after a lost ACK: not kept twice
            Assert.Equal(new byte[] { 6 }, Host());
            Device(Astm1381Device.Frame(3, "O|1|SPEC", last_: false));            // one record over two frames
            Assert.Equal(new byte[] { 6 }, Host());
            Device(Astm1381Device.Frame(4, "1||^^^K\r"));
            Assert.Equal(new byte[] { 6 }, Host());
            // EOT (4) ends the transmission, and only then is the message handed on.
            Device(4);
            // Single also proves that the resent frame 2 did not add a second patient.
            var patient = m_received.Single().Header.Patients.Single();
            // The halves "SPEC" and "1" are joined because frame 3 ended with ETB rather than ETX.
            Assert.Equal("SPEC1", patient.Orders.Single().f03_SpecimenIds[0]);
        }

        [Fact]
        public void LongRecordsAreSplit_NakedFramesResent_AndTheDeviceWinsContention()
        {
            var astm = new xAstmStorage();
            // 300 characters do not fit in one frame, so the P record has to be cut over two
            // frames.
            astm.Header.Patients.Add(new xAstmPatient(astm) { f03_PracticeId = new string('x', 300) });
            m_link.QueMessageToDevice(astm);
            // Queueing the message starts a send, and the link bids with ENQ.
            Assert.Equal(new byte[] { 5 }, Host());
            Device(5);                                                            // the device's ENQ at the same time
            // When both sides bid at once, the link gives way and acks the device's ENQ.
            Assert.Equal(new byte[] { 6 }, Host());
            Device(Astm1381Device.Frame(1, "H|\\^&\r"));
            Assert.Equal(new byte[] { 6 }, Host());
            Device(4);
            Assert.Single(m_received);

            // After the device's EOT, the link bids again for its own message.
            Assert.Equal(new byte[] { 5 }, Host());                               // the host's message goes after
            Device(6);
            var frames = new List<byte[]> { Host() };
            Device(0x15);
            Assert.Equal(frames[0], Host());                                      // resent after NAK
            while (frames.Count < 4)                                              // H, P in two frames, L
            {
                Device(6);
                frames.Add(Host());
            }
            Device(6);
            Assert.Equal(new byte[] { 4 }, Host());
            Assert.Same(astm, m_done.Single());
            Assert.Equal("1234", string.Concat(frames.Select(f => (char)f[1])));
            // A frame is laid out as STX, frame number, text, ETX or ETB, two checksum characters,
            // CR and LF, so the end character sits five bytes from the end.
            Assert.Equal(0x17, frames[1][frames[1].Length - 5]);                  // ETB: the record goes on
            // Rebuilding each frame from its own number, text and end character with the
            // device-side helper must give the same bytes, checksum included.
            Assert.All(frames, f => Assert.Equal(f, Astm1381Device.Frame(f[1] - '0', PacketEncoding.GetString(f.Skip(2).Take(f.Length - 7).ToArray()), f[f.Length - 5] == 3)));
        }
    }
}
