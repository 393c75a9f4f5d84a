namespace prineTia
{
    /// <summary>Helpers the parts import with "using static prineTia.xTools"; members are added as parts need them.</summary>
    public partial class xTools
    {
    }

    /// <summary>Imported by parts with "using static prineTia.xCsvFileReader"; members are added as parts need them.</summary>
    public partial class xCsvFileReader
    {
    }
}
