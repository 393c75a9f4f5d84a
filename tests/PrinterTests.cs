/*
 * Printer module tests: xwmPrint jobs from the data server reach a DevicePlayer TCP peer byte for
 * byte and in order, with a NORMAL status each. A job sent while nothing listens on the printer
 * port is kept in the harness folder and printed once the engine restarts on that folder. A failed
 * write through the file output connector reports ERROR, and the job is then sent again.
 */
using System;
using System.IO;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>034 Printer: raw print jobs from the data server, kept on disk until printed.</summary>
    public class PrinterTests
    {
        /// <summary>
        /// Shared uid, so the module restarted in the second test is the same one that queued the
        /// job.
        /// </summary>
        private static readonly Guid PrinterUid = Guid.NewGuid();

        private static string Module(int port_) =>
            EngineHarness.Module(PrinterUid, "printer", "prineTia.Translator.Printer.QuaritoPrinter, prineTia.Translator.Printer", port_);

        /// <summary>
        /// An undefined BlobType means the bytes are passed on as they are.
        /// </summary>
        private static xwmPrint Job(byte[] data_) => new xwmPrint { BlobType = kvKey.undefined, BinaryBlob = data_ };

        [Fact]
        public void J034_1_PrintJobsReachThePrinterRawAndInOrder_EachReported()
        {
            using (var printer = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(Module(printer.Port));
                // Includes zero, 0xFF, CR and LF to show that no byte is altered or stripped.
                var job1 = Job(new byte[] { 0x1B, (byte)'@', 0x00, 0xFF, (byte)'A', 13, 10 });
                var job2 = Job(PacketEncoding.GetBytes("^XA^FDsecond^FS^XZ"));
                h.SendFromDataServer(PrinterUid, job1);
                h.SendFromDataServer(PrinterUid, job2);

                var status1 = h.WaitFor<xwmStatus>(30);
                var status2 = h.WaitFor<xwmStatus>(30);
                // Statuses arrive in the order the jobs were sent.
                Assert.Equal(new[] { job1.MessageUid, job2.MessageUid }, new[] { status1.RefMessageUid, status2.RefMessageUid });
                Assert.All(new[] { status1, status2 }, s => Assert.Equal(kvStatusCode.NORMAL, s.StatusCode));
                Assert.Equal(job1.BinaryBlob.Concat(job2.BinaryBlob).ToArray(), printer.WaitForBytes(job1.BinaryBlob.Length + job2.BinaryBlob.Length));
            }
        }

        [Fact]
        public void J034_1_JobQueuedWhilePrinterIsDown_IsPrintedAfterEngineRestart()
        {
            int port = EngineHarness.FreePort();
            var job = Job(PacketEncoding.GetBytes("queued while down\r\n"));
            string dir;
            using (var h = new EngineHarness())
            {
                dir = h.Dir;
                h.Start(Module(port));
                h.SendFromDataServer(PrinterUid, job);
                // With no listener no status arrives, and the job stays queued on disk.
                Assert.Throws<TimeoutException>(() => h.WaitFor<xwmStatus>(7));
            }
            using (var printer = new DevicePlayer(port))
            using (var h = new EngineHarness(dir))
            {
                h.Start(Module(port));
                Assert.Equal(job.MessageUid, h.WaitFor<xwmStatus>(30).RefMessageUid);
                Assert.Equal(job.BinaryBlob, printer.WaitForBytes(job.BinaryBlob.Length));
            }
        }

        [Fact]
        public void J034_1_JobWhoseWriteFailed_IsSentAgain()
        {
            using (var h = new EngineHarness())
            {
                var job = Job(PacketEncoding.GetBytes("to a folder\r\n"));
                string file = Path.Combine(h.Dir, "out", job.MessageUid.ToString("N"));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "in the way"); // the file output connector does not overwrite it
                // Swaps the connector for file output; the port is then unused.
                h.Start(Module(0).Replace("cnTcpStream", "cnFileOutput"));
                h.SendFromDataServer(PrinterUid, job);
                Assert.Equal(kvStatusCode.ERROR, h.WaitFor<xwmStatus>(30).StatusCode);
                File.Delete(file);
                // After the blocking file is deleted, the resend succeeds and the file holds the
                // job's bytes.
                Assert.Equal(kvStatusCode.NORMAL, h.WaitFor<xwmStatus>(30).StatusCode);
                Assert.Equal(job.BinaryBlob, File.ReadAllBytes(file));
            }
        }
    }
}
