/*
 * Receive states held in parseState while GetFrame collects ASTM frames.
 */
namespace prineTia.Translator.CtAdvantus
{
    public enum xParseState { None, Started, Receiving, Received };
}
