using System;

namespace prineTia.Framework
{
    /// <summary>An age in whole years and, below a year, whole months.</summary>
    public struct xAge
    {
        public int Years;
        public int Months;
    }

    public static class xAgeExtensions
    {
        /// <summary>The age today of someone born on dob_: whole years, and whole months past them.</summary>
        public static xAge ToAge(this DateTime dob_)
        {
            var today = DateTime.Today;
            int months = (today.Year - dob_.Year) * 12 + today.Month - dob_.Month - (today.Day < dob_.Day ? 1 : 0);
            return new xAge { Years = months / 12, Months = months % 12 };
        }
    }
}
