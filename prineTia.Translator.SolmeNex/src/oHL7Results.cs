/*
 * Plain data holder grouping one flag and two strings, with no behavior.
 */
namespace prineTia.Translator.SolmeNex
{
    public class oHL7Results
    {
        /// <summary>
        /// Defaults to false, and both strings below default to null, until assigned.
        /// </summary>
        public bool ack;

        public string controlID;

        public string data;
    }
}
