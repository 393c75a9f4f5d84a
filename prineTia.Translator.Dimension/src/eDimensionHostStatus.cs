/*
 * Host connection state: None, OffLine or OnLine.
 */
namespace prineTia.Translator.Dimension
{
    public enum eDimensionHostStatus
    {
        None,
        OffLine,
        OnLine
    }
}
