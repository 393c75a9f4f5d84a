using System;
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework
{
    /// <summary>A queued ASTM message (an order or result) kept in a DiskBackedSyncList.</summary>
    public class xAstmQueueEntry : IDiskQueueEntry
    {
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        public kvStatusCode Status { get => DQE_Status; set => DQE_Status = value; }
        /// <summary>The assembly-qualified type of the wire message the entry came in.</summary>
        public string ContainerXwmType { get; set; } = string.Empty;
        public xAstmStorage Storage { get; set; }

        /// <summary>A copy of the entry with a copy of its message, for a part to reshape.</summary>
        public xAstmQueueEntry Clone() => new xAstmQueueEntry { MessageUid = MessageUid, Timestamp = Timestamp, Status = Status, ContainerXwmType = ContainerXwmType, Storage = Storage.Clone() };

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            Storage.Serialize(pb_);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            Storage = new xAstmStorage();
            Storage.Deserialize(pb_, true);
        }
    }

    public static partial class xAstmUtil
    {
        /// <summary>The first queued entry with an order for the specimen id (or patient id), or null.</summary>
        public static xAstmQueueEntry makeQueue(string specimenId_, SyncList<xAstmQueueEntry> buffer_)
        {
            string id = (specimenId_ ?? string.Empty).Trim();
            var entries = buffer_.Find(e => e.Storage != null);
            return entries.FirstOrDefault(e => e.Storage.Header.Patients.Any(p => p.Orders.Any(o => o.ContainsSpecimen(id))))
                ?? entries.FirstOrDefault(e => id.Length > 0 && e.Storage.Header.Patients.Any(p => p.f03_PracticeId.Trim() == id));
        }

        /// <summary>Every queued entry, in queue order.</summary>
        public static List<xAstmQueueEntry> makeQueueList(this SyncList<xAstmQueueEntry> buffer_)
        {
            return buffer_.Find(e => e.Storage != null);
        }

        public static xAstmQueueEntry findQueueEntry(Guid messageUid_, SyncList<xAstmQueueEntry> buffer_)
        {
            return buffer_.Find(e => e.MessageUid == messageUid_).FirstOrDefault();
        }

        /// <summary>The sum of count_ bytes from start_, modulo 256.</summary>
        public static byte ChecksumMod256(byte[] data_, int start_, int count_)
        {
            int sum = 0;
            for (int i = start_; i < start_ + count_; i++)
                sum += data_[i];
            return (byte)(sum & 0xff);
        }

        private static xParamDictionary ParamsOf(string moduleName_)
        {
            return ConfigDb.Instance.Modules.First(m => m.module_name == moduleName_).translator_params;
        }

        /// <summary>
        /// The module's map of a LIS test code (c04, else c01) to the device's, from its param
        /// "map.CODE"; null when the test has no map or an empty one.
        /// </summary>
        public static xMap mapEnabledResult(string moduleName_, xAstmTestInfo test_)
        {
            string code = test_.c04_TestCode.Length > 0 ? test_.c04_TestCode : test_.c01_TestId;
            string dst = ParamsOf(moduleName_).ParamString("map." + code, string.Empty);
            return dst.Length == 0 ? null : new xMap { src_code = code, dst_code = dst };
        }

        /// <summary>The module's entry for a control's lab id, param "control.LABID", split at commas.</summary>
        public static string[] mapControl(string moduleName_, string labId_)
        {
            return ParamsOf(moduleName_).ParamString("control." + labId_, string.Empty).Split(',');
        }
    }

    /// <summary>One test code map of a module.</summary>
    public class xMap
    {
        public string src_code;
        public string dst_code;
    }

    /// <summary>The control characters of the device links.</summary>
    public enum eAstmControlChar : byte
    {
        Osc = 0x01,
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ENQ = 0x05,
        ACK = 0x06,
        LF = 0x0A,
        FF = 0x0C,
        CR = 0x0D,
        Eol = 0x0D,
        NAK = 0x15,
        ETB = 0x17,
        FS = 0x1C,
    }
}
