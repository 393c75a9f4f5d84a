/*
 * States of the line: None, Idle, AckIn or Receive.
 */
namespace prineTia.Translator.Dimension
{
    public enum eDimensionLineStatus
    {
        None,
        Idle,
        AckIn,
        Receive,
    }
}
