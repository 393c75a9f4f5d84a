using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.AU400e
{
    public class auOrder
    {
        public auOrder()
        {
        }
        public List<string> errorlist = new List<string>();

        /// <summary>
        /// Echoes the query's rack, cup, type, number and ID, then adds fixed-width patient fields
        /// and three-character test codes. Only the first patient and first order of the entry are
        /// used.
        /// </summary>
        public PacketBuffer serialize(xAstmQueueEntry msg_, auQuery query, ILogger m_log)
        {
            PacketBuffer pbAnalyzerMessage = new PacketBuffer();
            pbAnalyzerMessage.Write(eAstmControlChar.STX);
            pbAnalyzerMessage.WriteString("S ");
            pbAnalyzerMessage.WriteString(query.rack);
            pbAnalyzerMessage.WriteString(query.cup);
            pbAnalyzerMessage.WriteString(query.sampleType);
            pbAnalyzerMessage.WriteString(query.sampleNo);
            xAstmPatient patient = msg_.Storage.Header.Patients[0];
            xAstmOrder order = msg_.Storage.Header.Patients[0].Orders[0];
            pbAnalyzerMessage.WriteString(query.sampleID);
            pbAnalyzerMessage.WriteString(" ".PadRight(4, ' ')); // routine analysis
            pbAnalyzerMessage.WriteString("E"); // Read CR from BCR, may cause empty measurement if no CR present
            // Empty or "U" sex is sent as a blank, since the field is one character wide.
            if (patient.f09_Sex == String.Empty || patient.f09_Sex == "U") pbAnalyzerMessage.WriteString(" ");
            else pbAnalyzerMessage.WriteString(patient.f09_Sex); // sex is one char
            pbAnalyzerMessage.WriteString("   "); // 3 byte comments - routine comment will not be left-padded
            pbAnalyzerMessage.WriteString("  "); // 2 bytes urine percipitate as kind of comment
            pbAnalyzerMessage.WriteString(patient.f03_PracticeId.PadRight(20,' ').Substring(0, 20));
            // Write the patient name
            string name = patient.f06_Patient.c01_LastName + "," + patient.f06_Patient.c02_FirstName + " " + patient.f06_Patient.c03_Initial;
            // Name is "Last,First Initial", padded or cut to exactly 20 characters so that later
            // fields stay at fixed offsets.
            if (name.Length < 20) pbAnalyzerMessage.WriteString(name.PadRight(20, ' '));
            else pbAnalyzerMessage.WriteString(name.Substring(0, 20));
            pbAnalyzerMessage.WriteString(patient.f08_DOB.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture).PadRight(20, ' '));// birthday will beval align left, align in bracket
            pbAnalyzerMessage.WriteString(" ".PadRight(20, ' '));
            pbAnalyzerMessage.WriteString(" ".PadRight(20, ' '));
            pbAnalyzerMessage.WriteString(" ".PadRight(20, ' '));
            foreach (xAstmTestInfo test_id in order.f05_TestIds)
            {
                string testCode = test_id.c04_TestCode;
                m_log.Debug2("Original Test Code: " + testCode);
                // A leading "U" marks a urine test code, and every "U" in the code is stripped.
                // For example, "U010" becomes "010". This reverses the prefix added in auResults.
                if (testCode.Substring(0,1) == "U")
                {
                    testCode = testCode.Replace("U", "");
                    m_log.Debug2("Modified Test Code: " + testCode);
                }
                // Codes longer than 3 characters are left out of the frame. The error goes to this
                // instance's list, which the caller reports with the download.
                if (testCode.Length > 3)
                    errorlist.Add("Invalid Test Code for AU400e/640: " + test_id.c04_TestCode);
                else
                    pbAnalyzerMessage.WriteString(testCode);
            }
            pbAnalyzerMessage.Write(eAstmControlChar.ETX);
            // Same checksum span as in auSE: from after STX through ETX.
            try { pbAnalyzerMessage.Write(auCommands.auCheckSum(pbAnalyzerMessage.RawUnsafeBuffer, 1, (pbAnalyzerMessage.Length - 1))); }
            catch { return null; }
            return pbAnalyzerMessage;
        }
    }
}
