namespace prineTia.Framework
{
    public static class StringExtensions
    {
        /// <summary>The string cut to at most length_ characters.</summary>
        public static string Trunicate(this string s_, int length_)
        {
            return s_ == null || s_.Length <= length_ ? s_ : s_.Substring(0, length_);
        }
    }
}
