using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace prineTia.Framework.Utilities
{
    /// <summary>
    /// Spreads files over sub-folders of a root by a hash of their name, so no folder grows too
    /// large and the same name always lands in the same folder.
    /// </summary>
    public static class UniformFileNameHash
    {
        /// <summary>root_/xx/yy, xx and yy the first two bytes (hex) of the MD5 of fileName_ (UTF-8).</summary>
        public static string StablePathFrom(string root_, string fileName_)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(fileName_ ?? string.Empty));
                return Path.Combine(root_, hash[0].ToString("x2"), hash[1].ToString("x2"));
            }
        }
    }
}
