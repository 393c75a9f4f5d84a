using System;

namespace prineTia.Framework
{
    /// <summary>The list of devices the data server knows, for a module that keeps one.</summary>
    public class xmDeviceListAvailable : xmMessageBase
    {
        public xmDeviceListAvailable(Guid sourceId) : base(sourceId) { }
    }
}
