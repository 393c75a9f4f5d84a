/*
 * These tests parse and write ASTM E1394 text through xAstmStorage and check the rules the
 * translators rely on. The header's first characters set the delimiters, and text written back
 * uses those same delimiters. Delimiter characters inside values are escaped and then restored on
 * reading. Unknown records are skipped, comment records attach to the record before them, and text
 * without an H record is refused.
 */
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>The ASTM E1394 text rules that every result and order rests on.</summary>
    public class AstmStorageTests
    {
        /// <summary>
        /// Deserialize must succeed, so a parse failure fails the test here.
        /// </summary>
        private static xAstmStorage Parse(string text_)
        {
            var astm = new xAstmStorage();
            Assert.True(astm.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(text_))));
            return astm;
        }

        /// <summary>
        /// Serializes into a new PacketBuffer and returns its text.
        /// </summary>
        private static string Text(xAstmStorage astm_) => astm_.Serialize(new PacketBuffer()).ToString();

        [Fact]
        public void DelimitersComeFromTheHeaderAndAreWrittenBack()
        {
            // The header "H#~$%" makes '#' the field delimiter, '~' the repeat, '$' the component
            // and '%' the escape. So "S1$R2" gives two components, and "$$$GLU~$$$NA" gives two
            // test ids.
            const string text = "H#~$%###HOST$1.0\rP#1##PID7##DOE$JOHN\rO#1#S1$R2#I9#$$$GLU~$$$NA#R\rR#1#$$$GLU#5.4#mmol/L\rL#1#N\r";
            var astm = Parse(text);
            var p = astm.Header.Patients[0];
            Assert.Equal(new[] { "HOST", "1.0" }, astm.Header.f05_SenderId);
            Assert.Equal("DOE", p.f06_Patient.c01_LastName);
            Assert.Equal("JOHN", p.f06_Patient.c02_FirstName);
            Assert.Equal(new[] { "S1", "R2" }, p.Orders[0].f03_SpecimenIds);
            Assert.Equal(new[] { "GLU", "NA" }, p.Orders[0].f05_TestIds.Select(t => t.c04_TestCode));
            Assert.Equal("5.4", p.Orders[0].Results[0].f04_ResulValues[0]);
            // Writing back must reproduce the input exactly, custom delimiters included.
            Assert.Equal(text, Text(astm));
        }

        [Fact]
        public void DelimitersInsideValuesAreEscaped()
        {
            var astm = new xAstmStorage();
            // A new storage writes with '|', '\', '^' and '&', so this value holds all four
            // delimiters.
            var patient = new xAstmPatient(astm) { f03_PracticeId = "A|B^C\\D&E" };
            astm.Header.Patients.Add(patient);
            string text = Text(astm);
            // Each delimiter is replaced by an escape sequence: '|' becomes &F&, '^' becomes &S&,
            // '\' becomes &R&, and '&' becomes &E&. So "A|B^C\D&E" becomes "A&F&B&S&C&R&D&E&E".
            Assert.Contains("P|1|A&F&B&S&C&R&D&E&E\r", text);
            Assert.Equal("A|B^C\\D&E", Parse(text).Header.Patients[0].f03_PracticeId);
        }

        [Fact]
        public void UnknownRecordsArePassedOverAndCommentsJoinTheRecordBefore()
        {
            // The M record is passed over without breaking the O–R chain. The C record after R
            // attaches to that result, with its code and text split at '^'.
            var astm = Parse("H|\\^&\rP|1|PID\rM|1|VENDOR|x\rO|1|S9\rR|1|^^^K|4.1\rC|1|I|12^Hemolysed|G\rL|1|N\r");
            var order = astm.Header.Patients[0].Orders.Single();
            Assert.Equal("S9", order.f03_SpecimenIds[0]);
            var comment = order.Results.Single().Comments.Single();
            Assert.Equal("12", comment.f04c1_CommentCode);
            Assert.Equal("Hemolysed", comment.f04c2_CommentText);
        }

        [Fact]
        public void TextWithoutHeaderIsRefused()
        {
            // The text starts with P, so there is no header to take delimiters from, and
            // Deserialize returns false.
            Assert.False(new xAstmStorage().Deserialize(new PacketBuffer(PacketEncoding.GetBytes("P|1|PID\rL|1|N\r"))));
        }
    }
}
