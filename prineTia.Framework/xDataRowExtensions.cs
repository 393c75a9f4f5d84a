using System;
using System.Data;

namespace prineTia.Framework
{
    public static class xDataRowExtensions
    {
        /// <summary>The row's value in the column as text; empty for a null or DBNull value.</summary>
        public static string ToDbString(this DataRow row_, string column_)
        {
            object v = row_[column_];
            return v == null || v is DBNull ? string.Empty : Convert.ToString(v);
        }
    }
}
