/*
 * Helpers and tests for translators that read files from a watched folder. FileImport.Module
 * writes a module section on the file connector, and Drop puts a file into that folder in one
 * move. Xlsx builds a workbook in memory, and ByLabId flattens results into test=value strings per
 * lab id. Each test starts a harness, drops an export, waits for the message the translator sends
 * to the data server, and checks its content. The broken-file tests check that a bad file is
 * removed and the next one is still read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>Modules on the file connector, files dropped into their folder, and .xlsx files made by hand.</summary>
    internal static class FileImport
    {
        /// <summary>A module section of the settings: the translator with the file connector on folder_ (under the harness's folder).</summary>
        public static string Module(Guid uid_, string name_, string translatorType_, string folder_, params string[] lines_)
        {
            // The lines_ are joined with newlines and the section ends in one, so further settings
            // or sections can follow. folder_ is relative, and Drop resolves it under h_.Dir the
            // same way.
            return $"[module]\nuid = {uid_}\nname = {name_}\ndescription = {name_} under test\ntranslator = {translatorType_}\n" +
                   $"connector = prineTia.Engine.cnFile, prineTia.Engine\nconnector.folder = {folder_}\n" + string.Join("\n", lines_) + "\n";
        }

        /// <summary>Writes the file beside the folder, then moves it in whole, as an export lands.</summary>
        public static string Drop(EngineHarness h_, string folder_, string name_, byte[] data_)
        {
            string dir = Path.Combine(h_.Dir, folder_);
            Directory.CreateDirectory(dir);
            // The temporary file lies in the harness folder, outside folder_, so the connector
            // never sees a file that is only partly written.
            string tmp = Path.Combine(h_.Dir, name_ + ".part");
            File.WriteAllBytes(tmp, data_);
            string path = Path.Combine(dir, name_);
            // File.Move throws if name_ already exists in the folder, so names must not repeat
            // within one harness.
            File.Move(tmp, path);
            return path;
        }

        /// <summary>A minimal .xlsx: one sheet per (name, rows); a cell is a number (double), text, or null for none.</summary>
        public static byte[] Xlsx(params (string name, object[][] rows)[] sheets_)
        {
            var ms = new MemoryStream();
            // leaveOpen is true so that ms outlives the archive's Dispose, which writes the zip
            // directory; that is why ToArray is read only after the using block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                void Add(string path_, string xml_)
                {
                    // UTF8Encoding(false) writes no byte order mark ahead of the XML declaration.
                    using (var w = new StreamWriter(zip.CreateEntry(path_).Open(), new UTF8Encoding(false)))
                        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml_);
                }
                const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The content types, workbook and workbook rels all name sheet i as sheet{i+1}.xml
                // and rId{i+1}, and these numbers must agree across the parts.
                Add("[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    string.Concat(sheets_.Select((s, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) +
                    "</Types>");
                Add("_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    $"<Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Add("xl/workbook.xml",
                    $"<workbook xmlns=\"{ns}\" xmlns:r=\"{rel}\"><sheets>" +
                    string.Concat(sheets_.Select((s, i) => $"<sheet name=\"{SecurityElement.Escape(s.name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) +
                    "</sheets></workbook>");
                Add("xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    string.Concat(sheets_.Select((s, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) +
                    "</Relationships>");
                for (int i = 0; i < sheets_.Length; i++)
                {
                    var sb = new StringBuilder($"<worksheet xmlns=\"{ns}\"><sheetData>");
                    var rows = sheets_[i].rows;
                    for (int r = 0; r < rows.Length; r++)
                    {
                        sb.Append($"<row r=\"{r + 1}\">");
                        for (int c = 0; c < rows[r].Length; c++)
                        {
                            // Columns are lettered with one char, so c = 2 in row index 0 gives
                            // C1; built this way, a row can hold at most 26 cells.
                            string cell = (char)('A' + c) + (r + 1).ToString();
                            // Numbers use the invariant culture, so 25.25 never turns into 25,25.
                            // Text goes inline, so no shared strings part is needed. A null cell
                            // or any other type writes no cell at all.
                            if (rows[r][c] is double d)
                                sb.Append($"<c r=\"{cell}\"><v>{d.ToString(System.Globalization.CultureInfo.InvariantCulture)}</v></c>");
                            else if (rows[r][c] is string s)
                                sb.Append($"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(s)}</t></is></c>");
                        }
                        sb.Append("</row>");
                    }
                    Add($"xl/worksheets/sheet{i + 1}.xml", sb.Append("</sheetData></worksheet>").ToString());
                }
            }
            return ms.ToArray();
        }

        /// <summary>The results for each lab id, as "test=value" in order.</summary>
        public static Dictionary<string, string[]> ByLabId(xAstmStorage astm_)
        {
            // ToDictionary throws if two patients share a lab id. Each result gives its first test
            // code and its first value; a missing value is null, which concatenates as empty,
            // giving NFAM=.
            return astm_.Header.Patients.ToDictionary(p => p.f04_LabId,
                p => p.Orders.SelectMany(o => o.Results).Select(r => r.f03_TestIds[0].c04_TestCode + "=" + r.f04_ResulValues.FirstOrDefault()).ToArray());
        }
    }

    /// <summary>040 ABI 7500: a result sheet, two rows per sample (FAM then VIC Ct in column G) below 8 title rows.</summary>
    public class ABI7500Tests
    {
        [Fact]
        public void J040_1_ResultSheetGivesACovidResultPerSample()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "abi", "prineTia.Translator.ABI7500.QuaritoABI7500, prineTia.Translator.ABI7500", "abi-in"));
                var rows = new List<object[]>();
                // Seven title rows plus the header make the 8 rows above the samples, so the
                // samples start on row 9.
                for (int i = 0; i < 7; i++)
                    rows.Add(new object[] { "Title " + i });
                rows.Add(new object[] { "Well", "Sample Name", "Target Name", "Task", "Reporter", "Quencher", "CT" });
                void Sample(string id_, object fam_, object vic_)
                {
                    // Each sample is a FAM row followed by a VIC row on the same well, with the Ct
                    // in column G (index 6).
                    rows.Add(new object[] { "A1", id_, "N", "UNKNOWN", "FAM", "NFQ-MGB", fam_ });
                    rows.Add(new object[] { "A1", id_, "RP", "UNKNOWN", "VIC", "NFQ-MGB", vic_ });
                }
                // S1 has both Ct values, S2 has Undetermined for FAM, S3 has a FAM Ct of 37.5, and
                // S4 has a blank FAM cell; the last two are both expected to give Invalid-Retest.
                Sample("S1", 24.1, 30.2);
                Sample("S2", "Undetermined", 28.0);
                Sample("S3", 37.5, 29.0);
                Sample("S4", null, 28.0); // a blank cell is no number
                string path = FileImport.Drop(h, "abi-in", "run1.xlsx", FileImport.Xlsx(("Results", rows.ToArray())));

                var results = h.WaitFor<xwmResults>();
                Assert.Equal(uid, results.SourceDeviceUid);
                var astm = Astm.Of(results);
                var got = FileImport.ByLabId(astm);
                Assert.Equal(new[] { "S1", "S2", "S3", "S4" }, got.Keys);
                // Each sample's results are expected as VIC, then FAM, then the interpretation;
                // doubles print in their shortest form, so 28.0 reads 28.
                Assert.Equal(new[] { "VIC=30.2", "FAM=24.1", "INTERP=DETECTED" }, got["S1"]);
                Assert.Equal(new[] { "VIC=28", "FAM=Undetermined", "INTERP=NOT DETECTED" }, got["S2"]);
                Assert.Equal(new[] { "VIC=29", "FAM=37.5", "INTERP=Invalid-Retest" }, got["S3"]);
                Assert.Equal(new[] { "VIC=28", "FAM=", "INTERP=Invalid-Retest" }, got["S4"]);
                Assert.Equal("COVID", astm.Header.Patients[0].Orders[0].f05_TestIds[0].c04_TestCode);
                Assert.Equal("S1", astm.Header.Patients[0].Orders[0].f03_SpecimenIds[0]);
                Assert.False(File.Exists(path)); // taken from the folder once handed on
            }
        }
    }

    /// <summary>045 Bioer FQD: a workbook with a "Sample" sheet and a "Quan. Result" sheet joined on the sample id.</summary>
    public class BioerFQDTests
    {
        private const string Type = "prineTia.Translator.BioerFQD.QuaritoBioerFQD, prineTia.Translator.BioerFQD";

        private static byte[] Export(params object[][] quan_)
        {
            // The Sample sheet maps ids 1, 2 and 3 to B100, B200 and B300 with their dates. The
            // quan_ rows follow the Quan. Result header, and their numeric sample ids join on
            // those ids.
            return FileImport.Xlsx(
                ("Sample", new[]
                {
                    new object[] { "Sample Id", "Sample Name", "Submitting Date" },
                    new object[] { 1.0, "B100", "2026-12-13 10:15:00" },
                    new object[] { 2.0, "B200", "2026-12-13 10:16:00" },
                    new object[] { 3.0, "B300", "2026-12-13 10:17:00" },
                }),
                ("Quan. Result", new[] { new object[] { "Sample ID", "Target", "Dye", "Ct" } }.Concat(quan_).ToArray()));
        }

        [Fact]
        public void J045_1_ResultSheetGivesEachSamplesCtResults()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "fqd", Type, "fqd-in"));
                FileImport.Drop(h, "fqd-in", "plate.xlsx", Export(
                    new object[] { 1.0, "N", "FAM", 22.5 },
                    new object[] { 1.0, "ORF", "VIC", 25.25 },
                    new object[] { 2.0, "N", "FAM", 31.0 }));

                var astm = Astm.Of(h.WaitFor<xwmResults>());
                var got = FileImport.ByLabId(astm);
                Assert.Equal(new[] { "B100", "B200", "B300" }, got.Keys);
                // A result's test code is the target followed by the dye, so N with FAM gives
                // NFAM; results keep the order of the Ct rows.
                Assert.Equal(new[] { "NFAM=22.5", "ORFVIC=25.25" }, got["B100"]);
                Assert.Equal(new[] { "NFAM=31" }, got["B200"]);
                Assert.Empty(got["B300"]); // no Ct rows: the sample goes without an order
                var order = astm.Header.Patients[0].Orders[0];
                Assert.Equal("B100", order.f03_SpecimenIds[0]);
                Assert.Equal("COVID", order.f05_TestIds[0].c04_TestCode);
                // The report timestamp is taken from B100's Submitting Date text on the Sample
                // sheet.
                Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), order.f23_ResultsReportTimestamp);
            }
        }

        [Fact]
        public void ABlankCtCellIsSentAsAnEmptyResult()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "fqd", Type, "fqd-in"));
                FileImport.Drop(h, "fqd-in", "plate.xlsx", Export(
                    new object[] { 1.0, "N", "FAM", null },
                    new object[] { 1.0, "ORF", "VIC", 25.0 }));

                Assert.Equal(new[] { "NFAM=", "ORFVIC=25" }, FileImport.ByLabId(Astm.Of(h.WaitFor<xwmResults>()))["B100"]);
            }
        }

        [Fact]
        public void AFileThatIsNoWorkbookIsDroppedAndTheNextIsRead()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "fqd", Type, "fqd-in"));
                string bad = FileImport.Drop(h, "fqd-in", "a-broken.xlsx", Encoding.ASCII.GetBytes("not a workbook"));
                // The pause gives the connector time to try the broken file and remove it before
                // the good one lands.
                System.Threading.Thread.Sleep(1500);
                Assert.False(File.Exists(bad));
                FileImport.Drop(h, "fqd-in", "b-plate.xlsx", Export(new object[] { 2.0, "N", "FAM", 30.0 }));

                Assert.Equal(new[] { "NFAM=30" }, FileImport.ByLabId(Astm.Of(h.WaitFor<xwmResults>()))["B200"]);
            }
        }
    }

    /// <summary>067 IntelliQube: a CSV export, marker calls (4 columns) or copy numbers (3 columns); one message per sample.</summary>
    public class IntelliQubeTests
    {
        private const string Type = "prineTia.Translator.IntelliQube.QuaritoIntelliQube, prineTia.Translator.IntelliQube";

        private static Dictionary<string, string[]> Next(EngineHarness h_)
        {
            // Each sample arrives as its own message, so Next takes one at a time and checks that
            // it is ASTM LIS2-A2.
            var results = h_.WaitFor<xwmResults>();
            Assert.Equal(kvKey.blobType_ASTM_LIS2_A2, results.BlobType);
            return FileImport.ByLabId(Astm.Of(results));
        }

        [Fact]
        public void J067_1_CsvExportGivesEachSamplesResults()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "iq", Type, "iq-in"));
                // Four columns, so these are calls, with the sample id in the third column. Q1 is
                // expected first even though Q2's line comes first in the file.
                FileImport.Drop(h, "iq-in", "snp.csv", Encoding.ASCII.GetBytes(
                    "Assay Name,Assay Id,Sample Id,Call\r\n" +
                    "CYP2C19*2,C__25986767_70,Q2,A/G\r\n" +
                    "CYP2C19*2,C__25986767_70,Q1,G/G\r\n" +
                    "CYP2D6*4,C__27102431_D0,Q1,C/T\r\n"));
                var q1 = Next(h);
                Assert.Equal(new[] { "C__25986767_70=G/G", "C__27102431_D0=C/T" }, q1["Q1"]);
                Assert.Equal(new[] { "C__25986767_70=A/G" }, Next(h)["Q2"]);

                // Three columns: sample id, assay id and copy number.
                FileImport.Drop(h, "iq-in", "cnv.csv", Encoding.ASCII.GetBytes(
                    "Sample Id,Assay Id,Copy Number\r\n" +
                    "T3,Hs00010001_cn,2\r\n" +
                    "negative control,Hs00010001_cn,0\r\n" +
                    "T3,Hs04083572_cn,1\r\n"));
                // the header line is no sample (it would sort before T3)
                Assert.Equal(new[] { "Hs00010001_cn=2", "Hs04083572_cn=1" }, Next(h)["T3"]);
            }
        }

        [Fact]
        public void AFileWithAShortLineIsDroppedWhole()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "iq", Type, "iq-in"));
                // The second line has only two fields, so the whole file is dropped and Q8 is
                // never reported; the next message must hold only Q7.
                FileImport.Drop(h, "iq-in", "a-bad.csv", Encoding.ASCII.GetBytes("Q8,Hs00010001_cn,2\r\nQ9,Hs00010001_cn\r\n"));
                System.Threading.Thread.Sleep(1500);
                FileImport.Drop(h, "iq-in", "b-good.csv", Encoding.ASCII.GetBytes("Q7,Hs00010001_cn,3\r\n"));

                Assert.Equal(new[] { "Q7" }, Next(h).Keys);
            }
        }
    }

    /// <summary>080 PGx results: a PDF report named after its accession ("accession-anything.pdf").</summary>
    public class PgxResultsTests
    {
        [Fact]
        public void J080_1_DroppedPdfIsWrappedInAnOruForTheDataServer()
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(FileImport.Module(uid, "pgx", "prineTia.Translator.PgxResults.QuaritoPgxResults, prineTia.Translator.PgxResults", "pgx-in"));
                // The binary bytes between the text lines make the base64 comparison at the end
                // check the report byte for byte.
                var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%").Concat(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3, 0, 10 })
                    .Concat(Encoding.ASCII.GetBytes("\n1 0 obj << >> endobj\ntrailer << >>\n%%EOF\n")).ToArray();
                // The accession is the part of the name before the hyphen, so ACC123-x.pdf gives
                // ACC123 for both order numbers.
                FileImport.Drop(h, "pgx-in", "ACC123-x.pdf", pdf);

                var results = h.WaitFor<xwmInboundResults>();
                Assert.Equal(uid, results.SourceDeviceUid);
                Assert.Equal("ACC123-x.pdf", results.FileName);
                var hl7 = new xHL7Storage();
                Assert.True(hl7.Deserialize(new PacketBuffer(results.BinaryBlob)));
                Assert.Equal("ORU", hl7.Header.f09_MessageType);
                // The control id is a lowercase guid in braces, and no processing id is set.
                Assert.Matches("^{[0-9a-f-]{36}}$", hl7.Header.f10_MessageControlId);
                Assert.Empty(hl7.Header.f11_ProcessingId);
                var orc = hl7.Header.Patients[0].ORC[0];
                Assert.Equal("ACC123", orc.f02_PlacerOrderNumber);
                Assert.Equal("ACC123", orc.f03_FillerOrderNumber);
                var obx = orc.OBR[0].OBX[0];
                Assert.Equal("ED", obx.f02_ValueType);
                Assert.Equal("PDFReport", obx.GetComponent(3, 1));
                // The PDF travels as base64 in field 2 of the only ZEF segment.
                var zef = hl7.Header.AllSegments().Single(s => s.SegmentId == "ZEF");
                Assert.Equal(pdf, Convert.FromBase64String(zef.GetField(2)));
            }
        }
    }
}
