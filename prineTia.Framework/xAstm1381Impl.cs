using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>What the E1381 link calls back on: the device's writes and the messages it completes.</summary>
    public interface IAstm1381Callback
    {
        void SendToDevice(eAstmControlChar val_);
        void SendToDevice(Guid frameUid_, PacketBuffer pb_);
        void OnAstmMessageReceived(xAstmStorage storage_);
        void OnAstmMessageSent(xAstmStorage storage_);
        void OnAstmMessageFail(xAstmStorage storage_);
        ILogger ProvideLogger();
        string ProvideModuleName();
    }

    /// <summary>
    /// The state of the link as the translators set it: the names they set when their resource
    /// closes or fails mean the link is down; any other means it is up.
    /// </summary>
    public enum eAstmLinkState
    {
        None,
        AL_Connected,
        AL_Idle,
        CONNECTED,
        DISCONNECTED,
        Disconnected,
        IDLE,
        Idle,
        Initialize,
        LINK_IDLE,
        LINK_OFFLINE,
        NOT_CONNECTED,
        NotConnected,
        OFFLINE,
        ONLINE,
        Offline,
        WakingUp,
    }

    /// <summary>How messages to the device are framed: ALLOW_SPLIT lets a record continue in the next frame.</summary>
    [Flags]
    public enum eAstm1381FrameFlags
    {
        NONE = 0x0,
        ALLOW_SPLIT = 0x1,
    }

    /// <summary>The text length of frames to the device: STANDARD (240), or CUSTOM.Bytes(n).</summary>
    public enum eAstm1381FrameSize
    {
        STANDARD = 0,
        CUSTOM = 0x10000,
    }

    public static class eAstm1381FrameSizeExtensions
    {
        /// <summary>A CUSTOM size of n_ characters of text per frame.</summary>
        public static eAstm1381FrameSize Bytes(this eAstm1381FrameSize size_, int n_) => size_ | (eAstm1381FrameSize)(n_ & 0xFFFF);

        public static int TextLength(this eAstm1381FrameSize size_) =>
            (size_ & eAstm1381FrameSize.CUSTOM) != 0 && ((int)size_ & 0xFFFF) > 0 ? (int)size_ & 0xFFFF : xAstm1381Impl.MaxFrameText;
    }

    [Flags]
    public enum eAstm1381ParseResult
    {
        Incomplete = 0x1,
        Complete = 0x2,
    }

    public static class eAstm1381ParseResultExtensions
    {
        public static bool Has(this eAstm1381ParseResult value_, eAstm1381ParseResult flag_) => (value_ & flag_) == flag_;
    }

    /// <summary>
    /// The ASTM E1381 low-level link, on the host's side. Receiving: the device's ENQ is ACKed,
    /// each frame STX FN text ETB|ETX C1 C2 CR LF is checked (frame number, checksum) and ACKed
    /// or NAKed, and at EOT the frames' text is read as one ASTM message. Sending: a queued message
    /// is announced with ENQ, sent in frames of at most 240 characters of text, each resent on NAK
    /// up to 6 times, and closed with EOT. When both sides send ENQ, the device goes first and the
    /// host's message waits. Timeouts: 15 s for an ACK, 30 s between received frames.
    /// </summary>
    public class xAstm1381Impl
    {
        private enum ePhase { Idle, Receiving, WaitEnqAck, WaitFrameAck }

        private static readonly eAstmLinkState[] s_down =
        {
            eAstmLinkState.None, eAstmLinkState.AL_Idle, eAstmLinkState.DISCONNECTED, eAstmLinkState.Disconnected,
            eAstmLinkState.LINK_OFFLINE, eAstmLinkState.NOT_CONNECTED, eAstmLinkState.NotConnected,
            eAstmLinkState.OFFLINE, eAstmLinkState.Offline,
        };

        public const int MaxFrameText = 240;
        /// <summary>The text length of frames sent (STANDARD: MaxFrameText) and whether records share frames.</summary>
        public eAstm1381FrameSize FrameSize = eAstm1381FrameSize.STANDARD;
        public eAstm1381FrameFlags FrameFlags = eAstm1381FrameFlags.NONE;
        public int AckTimeoutMs = 15000;
        public int ReceiveTimeoutMs = 30000;
        public int RetryDelayMs = 10000;
        public int MaxRetries = 6;

        private readonly object m_lock = new object();
        private readonly Queue<xAstmStorage> m_queue = new Queue<xAstmStorage>();
        private readonly PacketBuffer m_in = new PacketBuffer();
        private readonly List<string> m_frames = new List<string>();
        private IAstm1381Callback m_cb;
        private ILogger m_log;
        private ThreadProcImpl m_thread;
        private volatile eAstmLinkState m_linkState = eAstmLinkState.None;
        private ePhase m_phase = ePhase.Idle;
        private DateTime m_deadline = DateTime.MaxValue;
        private DateTime m_notBefore = DateTime.MinValue;
        private int m_expectedFn;
        private List<byte[]> m_outFrames;
        private int m_outIndex, m_retries;

        public eAstmLinkState AstmLinkState
        {
            get { return m_linkState; }
            set
            {
                lock (m_lock)
                {
                    m_linkState = value;
                    m_log?.Debug2("AstmLinkState transition: eAstmLinkState.{0}", value);
                    if (!IsUp && m_phase != ePhase.Idle)
                        Abort("link down");
                }
            }
        }

        private bool IsUp => !s_down.Contains(m_linkState);

        public void Initialize(IAstm1381Callback cb_)
        {
            m_cb = cb_;
            m_log = cb_.ProvideLogger();
            m_thread = ThreadProcImpl.CreateThread("Astm1381-" + cb_.ProvideModuleName(), TimerProc);
        }

        public void Destroy()
        {
            m_thread?.Stop();
            m_thread?.WaitForExit();
        }

        /// <summary>Queues a message for the device; it is sent when the link is up and idle.</summary>
        public void QueMessageToDevice(xAstmStorage storage_)
        {
            lock (m_lock)
                m_queue.Enqueue(storage_);
        }

        #region receive
        public void HandleNewData(PacketBuffer pb_)
        {
            lock (m_lock)
            {
                m_in.Write(pb_);
                while (m_in.Length > 0)
                {
                    byte b = m_in.PeekByte();
                    if (m_phase == ePhase.Receiving && b == (byte)eAstmControlChar.STX)
                    {
                        int lf = m_in.GetPatternPosition((byte)eAstmControlChar.LF);
                        if (lf < 0)
                            return; // the rest of the frame is still to come
                        HandleFrame(m_in.ReadBytes(lf + 1));
                        continue;
                    }
                    m_in.ReadByte();
                    HandleControl((eAstmControlChar)b);
                }
            }
        }

        private void HandleControl(eAstmControlChar c_)
        {
            switch (m_phase)
            {
                case ePhase.Idle:
                case ePhase.WaitEnqAck:
                    if (c_ == eAstmControlChar.ENQ)
                    {
                        // the device has priority over the host's own ENQ
                        if (m_phase == ePhase.WaitEnqAck)
                            m_log.Debug2("ENQ contention: the device goes first");
                        m_phase = ePhase.Receiving;
                        m_frames.Clear();
                        m_expectedFn = 1;
                        m_deadline = DateTime.Now.AddMilliseconds(ReceiveTimeoutMs);
                        m_cb.SendToDevice(eAstmControlChar.ACK);
                    }
                    else if (m_phase == ePhase.WaitEnqAck && c_ == eAstmControlChar.ACK)
                    {
                        m_outIndex = 0;
                        m_retries = 0;
                        SendFrame();
                    }
                    else if (m_phase == ePhase.WaitEnqAck && c_ == eAstmControlChar.NAK)
                    {
                        m_phase = ePhase.Idle;
                        m_notBefore = DateTime.Now.AddMilliseconds(RetryDelayMs);
                    }
                    break;
                case ePhase.Receiving:
                    if (c_ == eAstmControlChar.EOT)
                    {
                        m_phase = ePhase.Idle;
                        m_deadline = DateTime.MaxValue;
                        var text = string.Concat(m_frames);
                        var pb = new PacketBuffer(PacketEncoding.GetBytes(text), true);
                        var storage = new xAstmStorage();
                        if (!storage.Deserialize(pb, true))
                            m_log.Error("Received ASTM without a header record:\n{0}", text);
                        // each message of the transfer (H through L) on its own
                        else
                            do
                                m_cb.OnAstmMessageReceived(storage);
                            while (pb.Length > 0 && (storage = new xAstmStorage()).Deserialize(pb, true));
                    }
                    break;
                case ePhase.WaitFrameAck:
                    if (c_ == eAstmControlChar.ACK || c_ == eAstmControlChar.EOT)
                    {
                        m_retries = 0;
                        if (++m_outIndex < m_outFrames.Count)
                            SendFrame();
                        else
                            Finish(true);
                    }
                    else if (c_ == eAstmControlChar.NAK)
                    {
                        if (++m_retries > MaxRetries)
                            Finish(false);
                        else
                            SendFrame();
                    }
                    break;
            }
        }

        private void HandleFrame(byte[] frame_)
        {
            m_deadline = DateTime.Now.AddMilliseconds(ReceiveTimeoutMs);
            // STX FN text ETB|ETX C1 C2 CR LF
            int end = frame_.Length - 5;
            bool ok = end >= 2 && (frame_[end] == (byte)eAstmControlChar.ETX || frame_[end] == (byte)eAstmControlChar.ETB)
                      && PacketEncoding.GetString(frame_, end + 1, 2) == Checksum(frame_, 1, end);
            int fn = ok ? frame_[1] - '0' : -1;
            if (ok && fn == (m_expectedFn + 7) % 8)
            {
                m_cb.SendToDevice(eAstmControlChar.ACK); // a frame sent again after a lost ACK
                return;
            }
            if (!ok || fn != m_expectedFn)
            {
                m_log.Debug1("Frame NAKed: {0}", PacketEncoding.GetString(frame_));
                m_cb.SendToDevice(eAstmControlChar.NAK);
                return;
            }
            m_expectedFn = (m_expectedFn + 1) % 8;
            m_frames.Add(PacketEncoding.GetString(frame_, 2, end - 2));
            m_cb.SendToDevice(eAstmControlChar.ACK);
        }
        #endregion receive

        #region send
        /// <summary>The checksum of a frame: the sum of the bytes from FN through ETB/ETX, mod 256, as two hex digits.</summary>
        public static string Checksum(byte[] data_, int start_, int endInclusive_)
        {
            int sum = 0;
            for (int i = start_; i <= endInclusive_; i++)
                sum += data_[i];
            return (sum % 256).ToString("X2");
        }

        /// <summary>
        /// The frames of a message: each record in its own frames, a record longer than the frame
        /// text (MaxFrameText, or a CUSTOM size) split with ETB; with ALLOW_SPLIT the message's
        /// records run on through full frames.
        /// </summary>
        public static List<byte[]> MakeFrames(xAstmStorage storage_, eAstm1381FrameSize size_ = eAstm1381FrameSize.STANDARD, eAstm1381FrameFlags flags_ = eAstm1381FrameFlags.NONE)
        {
            var frames = new List<byte[]>();
            int fn = 1;
            int max = size_.TextLength();
            string text = storage_.Serialize(new PacketBuffer()).ToString();
            var records = flags_.HasFlag(eAstm1381FrameFlags.ALLOW_SPLIT)
                ? new[] { text.TrimEnd(storage_.RecordDelimiter) }
                : text.Split(new[] { storage_.RecordDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var record in records)
            {
                string rest = record + storage_.RecordDelimiter;
                while (rest.Length > 0)
                {
                    string piece = rest.Substring(0, Math.Min(max, rest.Length));
                    rest = rest.Substring(piece.Length);
                    var body = PacketEncoding.GetBytes((char)('0' + fn) + piece + (char)(rest.Length > 0 ? eAstmControlChar.ETB : eAstmControlChar.ETX));
                    var frame = new List<byte> { (byte)eAstmControlChar.STX };
                    frame.AddRange(body);
                    frame.AddRange(PacketEncoding.GetBytes(Checksum(body, 0, body.Length - 1) + "\r\n"));
                    frames.Add(frame.ToArray());
                    fn = (fn + 1) % 8;
                }
            }
            return frames;
        }

        private void SendFrame()
        {
            m_phase = ePhase.WaitFrameAck;
            m_deadline = DateTime.Now.AddMilliseconds(AckTimeoutMs);
            m_cb.SendToDevice(Guid.NewGuid(), new PacketBuffer(m_outFrames[m_outIndex]));
        }

        private void Finish(bool sent_)
        {
            var storage = m_queue.Dequeue();
            m_cb.SendToDevice(eAstmControlChar.EOT);
            m_phase = ePhase.Idle;
            m_deadline = DateTime.MaxValue;
            if (sent_)
                m_cb.OnAstmMessageSent(storage);
            else
                m_cb.OnAstmMessageFail(storage);
        }

        private void Abort(string why_)
        {
            m_log.Debug1("ASTM transfer abandoned: {0}", why_);
            if (m_phase == ePhase.WaitFrameAck)
                Finish(false);
            m_phase = ePhase.Idle;
            m_deadline = DateTime.MaxValue;
            m_notBefore = DateTime.Now.AddMilliseconds(RetryDelayMs);
        }

        /// <summary>Starts queued sends when the link is idle, and ends what timed out.</summary>
        private void TimerProc(ManualResetEvent exitEvent_)
        {
            while (!exitEvent_.WaitOne(100))
            {
                // A translator's callback that throws is logged; the link goes on with the next send.
                try
                {
                    lock (m_lock)
                    {
                        if (DateTime.Now > m_deadline)
                            Abort(m_phase + " timed out");
                        else if (m_phase == ePhase.Idle && IsUp && m_queue.Count > 0 && DateTime.Now >= m_notBefore)
                        {
                            m_outFrames = MakeFrames(m_queue.Peek(), FrameSize, FrameFlags);
                            m_phase = ePhase.WaitEnqAck;
                            m_deadline = DateTime.Now.AddMilliseconds(AckTimeoutMs);
                            m_cb.SendToDevice(eAstmControlChar.ENQ);
                        }
                    }
                }
                catch (Exception e_)
                {
                    m_log?.Error("ASTM link timer: {0}", e_);
                }
            }
        }
        #endregion send
    }
}
