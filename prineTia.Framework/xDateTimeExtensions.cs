using System;
using System.Globalization;

namespace prineTia.Framework
{
    public static class xDateTimeExtensions
    {
        /// <summary>The time in the machine's zone, written in format_ (an HL7 timestamp); empty for the default value.</summary>
        public static string toLocalHL7(this DateTimeOffset value_, string format_)
        {
            if (value_ == default(DateTimeOffset))
                return string.Empty;
            return value_.LocalDateTime.ToString(format_, CultureInfo.InvariantCulture);
        }
    }
}
