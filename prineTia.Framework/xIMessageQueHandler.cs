namespace prineTia.Framework
{
    /// <summary>What takes messages on its own queue (every plugin).</summary>
    public interface xIMessageQueHandler
    {
        void Post(xmIMessage xm_);
    }
}
