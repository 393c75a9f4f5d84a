namespace prineTia.Framework
{
    /// <summary>What takes messages into its queue: every plugin (translator or connector).</summary>
    public interface xIMessageQueHandler
    {
        void Post(xmIMessage xm_);
    }
}
