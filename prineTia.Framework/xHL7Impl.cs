using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>
    /// The HL7 link of an HL7 translator: MLLP framing on the module's connector (VT, message,
    /// FS CR), one receive buffer per resource, the acknowledgements (ACK with MSA AA, or a NAK
    /// with AE/AR) and the timestamp format messages are written in.
    /// </summary>
    public class xHL7Impl
    {
        public const byte StartBlock = 0x0B;
        public const byte EndBlock = 0x1C;
        public const byte CarriageReturn = 0x0D;

        private readonly Dictionary<Guid, PacketBuffer> m_buffers = new Dictionary<Guid, PacketBuffer>();

        public string DateTimeFormat { get; private set; } = "yyyyMMddHHmmss";

        /// <summary>Sets the .NET format of the timestamps the link writes (callers name the argument either way).</summary>
        public void SetDateTimeFormat(string format_ = null, string formatDate_ = null)
        {
            DateTimeFormat = format_ ?? formatDate_ ?? DateTimeFormat;
        }

        /// <summary>An empty storage that writes timestamps in the link's format.</summary>
        public xHL7Storage NewStorage() => new xHL7Storage { DateTimeFormat = DateTimeFormat };

        /// <summary>The message text framed for the wire.</summary>
        public PacketBuffer Frame(string message_)
        {
            var pb = new PacketBuffer();
            pb.Write(StartBlock);
            pb.WriteString(message_);
            pb.Write(EndBlock);
            pb.Write(CarriageReturn);
            return pb;
        }

        /// <summary>
        /// Adds bytes that came in on a resource and returns the text of each whole message now
        /// there. Bytes before a start block are dropped.
        /// </summary>
        public List<string> Append(Guid resourceUid_, PacketBuffer data_)
        {
            if (!m_buffers.TryGetValue(resourceUid_, out var pb))
                m_buffers[resourceUid_] = pb = new PacketBuffer();
            pb.Write(data_);
            var messages = new List<string>();
            for (; ; )
            {
                int start = pb.GetPatternPosition(StartBlock);
                if (start < 0)
                {
                    pb.Clear();
                    break;
                }
                if (start > 0)
                    pb.RemoveRange(0, start);
                int end = pb.GetPatternPosition(1, EndBlock, CarriageReturn);
                if (end < 0)
                    break;
                messages.Add(pb.GetRangeCopyAsString(1, end - 1));
                pb.RemoveRange(0, end + 2);
            }
            return messages;
        }

        /// <summary>Forgets what was buffered for a resource that closed.</summary>
        public void Reset(Guid resourceUid_) => m_buffers.Remove(resourceUid_);

        /// <summary>
        /// The acknowledgement of in_: sender and receiver swapped, the same control id in MSA-2,
        /// ackCode_ (AA, AE, AR) in MSA-1 and text_ in MSA-3. in_ may be null (nothing could be read).
        /// </summary>
        public xHL7Storage MakeAck(xHL7Storage in_, string ackCode_, string text_ = null)
        {
            var ack = NewStorage();
            var inHeader = in_?.Header;
            if (in_ != null)
            {
                ack.FieldDelimiter = in_.FieldDelimiter;
                ack.ComponentDelimiter = in_.ComponentDelimiter;
                ack.RepeatDelimiter = in_.RepeatDelimiter;
                ack.EscapeDelimiter = in_.EscapeDelimiter;
                ack.SubComponentDelimiter = in_.SubComponentDelimiter;
            }
            var h = ack.Header = new xHL7Header(ack);
            string trigger = string.Empty;
            if (inHeader != null)
            {
                h.SetField(3, inHeader.GetField(5));
                h.SetField(4, inHeader.GetField(6));
                h.SetField(5, inHeader.GetField(3));
                h.SetField(6, inHeader.GetField(4));
                var type = inHeader.f09_MessageType.Split(in_.ComponentDelimiter);
                if (type.Length > 1)
                    trigger = ack.ComponentDelimiter + type[1];
            }
            h.f07_Timestamp = DateTimeOffset.Now;
            h.f09_MessageType = "ACK" + trigger;
            h.f10_MessageControlId = "ACK" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            h.f11_ProcessingId = inHeader?.f11_ProcessingId ?? "P";
            h.f12_VersionId = inHeader?.f12_VersionId ?? "2.3";
            h.MSA_Segment = new xHL7MSA(ack)
            {
                f01_AcknowledgementCode = ackCode_,
                f02_MessageControlId = inHeader?.f10_MessageControlId ?? string.Empty,
            };
            if (!string.IsNullOrEmpty(text_))
                h.MSA_Segment.SetComponent(3, 1, text_);
            return ack;
        }
    }
}
