/*
 * CMD codes the analyser sends, dispatched on by DsLisServiceSoap.
 */
namespace prineTia.Translator.H60
{
    public enum eH60Commands
    {
        none = 0,
        TestConnection = 1,
        SampleResults = 300,
        SampleQuery = 301,
        QcResults = 302,
    }
}
