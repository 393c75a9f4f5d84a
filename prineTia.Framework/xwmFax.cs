namespace prineTia.Framework
{
    /// <summary>A fax job from the data server: the blob is the document to fax.</summary>
    public class xwmFax : xwmBlobMessage { }
}
