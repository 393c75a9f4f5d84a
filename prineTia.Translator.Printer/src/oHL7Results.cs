/*
 * Holds an acknowledgement flag, a control ID and data text.
 */
namespace prineTia.Translator.Printer{
	public class oHL7Results{
		public bool ack;
		public string controlID;
		public string data;
	}
}
