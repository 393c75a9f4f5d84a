/*
 * Timer keys for the timer box; its Init registers only QueryResponse.
 */
namespace prineTia.Translator.Biolis
{
    public enum eBiolisTimer
    {
        None,
        QueryResponse
    }
}
