using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    /// <summary>
    /// Named string settings. Each typed getter takes the value under the key, or the default
    /// text given when the key is missing, and converts it.
    /// </summary>
    public class xParamDictionary : Dictionary<string, string>
    {
        public xParamDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public string ParamString(string key_, string default_ = "")
        {
            return TryGetValue(key_, out var v) ? v : default_;
        }

        public int ParamInt(string key_, string default_ = "0") => int.Parse(ParamString(key_, default_).Trim());
        public ushort ParamUShort(string key_, string default_ = "0") => ushort.Parse(ParamString(key_, default_).Trim());
        public bool ParamBool(string paramName_, string default_ = "false") => bool.Parse(ParamString(paramName_, default_).Trim());
        public Guid ParamGuid(string key_, string default_ = "00000000-0000-0000-0000-000000000000") => Guid.Parse(ParamString(key_, default_).Trim());
        public T ParamEnum<T>(string key_, string default_) where T : struct => (T)Enum.Parse(typeof(T), ParamString(key_, default_).Trim(), true);

        public xParamDictionary Clone()
        {
            var r = new xParamDictionary();
            foreach (var kv in this)
                r[kv.Key] = kv.Value;
            return r;
        }
    }
}
