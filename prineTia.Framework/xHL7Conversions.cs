using System;

namespace prineTia.Framework
{
    /// <summary>Turns a wire message from the data server into the HL7 model.</summary>
    public class xHL7Conversions
    {
        /// <summary>The HL7 message that the blob of xwm_ holds, written with timestamps in dateTimeFormat_; throws if it holds none.</summary>
        public xHL7Storage xwmToHL7(xWireMessageBase xwm_, xParamDictionary params_, xModule module_, string dateTimeFormat_)
        {
            var storage = new xHL7Storage { DateTimeFormat = dateTimeFormat_ };
            if (!(xwm_ is xwmBlobMessage blob) || !storage.Deserialize(PacketEncoding.GetString(blob.BinaryBlob ?? new byte[0])))
                throw new FormatException("Message " + xwm_.MessageUid + " holds no HL7 message");
            return storage;
        }
    }
}
