using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>082 Quidel Sofia over the framework's E1381 link.</summary>
    public class QuidelSofiaTests
    {
        [Fact]
        public void J082_1_PatientAndQcResultsAreForwarded()
        {
            var uid = Guid.NewGuid();
            using (var dev = new DevicePlayer())
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "sofia", "prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia", dev.Port));
                Astm1381Device.Send(dev, "H|\\^&|||Sofia\rP|1|ACC100\rO|1|X||FluA^FluA|||||||||||P\rR|1|FluA|Negative\rL|1|N\r");
                var p = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0];
                Assert.Equal("00", p.f36x_PatientType);
                Assert.Equal("ACC100", p.Orders[0].f03_SpecimenIds[0]);
                Assert.Equal("FluA", p.Orders[0].f05_TestIds[0].c04_TestCode);
                Assert.Equal("Negative", p.Orders[0].Results[0].f04_ResulValues[0]);

                Astm1381Device.Send(dev, "H|\\^&|||Sofia\rP|1|QC7\rO|1|X||FluA^FluA|||||||||||Q\rR|1|FluA|Positive\rL|1|N\r");
                Assert.Equal("11", Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].f36x_PatientType);
            }
        }
    }
}

namespace prineTia.Tests
{
    /// <summary>008 CLC800: results to the DS; a host query answered with the queued order.</summary>
    public class CLC800Tests
    {
        private static readonly Guid Uid = Guid.NewGuid();

        private static EngineHarness Start(DevicePlayer dev_)
        {
            var h = new EngineHarness();
            h.Start(EngineHarness.Module(Uid, "clc", "prineTia.Translator.CLC800.QuaritoCLC800, prineTia.Translator.CLC800", dev_.Port, "param.download_type = QueryBased"));
            return h;
        }

        [Fact]
        public void J008_1_ResultsAreForwarded()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                Astm1381Device.Send(dev, "H|\\^&|||CLC800\rP|1|PAT1\rO|1|ACC1||^^^GLU\rR|1|^^^GLU|5.4|mmol/L||N||F\rL|1|N\r");
                var o = Astm.Of(h.WaitFor<xwmResults>()).Header.Patients[0].Orders[0];
                Assert.Equal("ACC1", o.f03_SpecimenIds[0]);
                Assert.Equal("5.4", o.Results[0].f04_ResulValues[0]);
                Assert.Equal("mmol/L", o.Results[0].f05_Units);
            }
        }

        [Fact]
        public void J008_2_QueryIsAnsweredWithTheQueuedOrder_AndTheDownloadReported()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                var order = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes("H|\\^&\rP|1|PAT8|||DOE^JANE||19800101|F\rO|1|ACC8||^^^GLU\\^^^NA|R||||||||||SRM\rL|1|N\r") };
                h.SendFromDataServer(Uid, order);
                Thread.Sleep(500);
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|PAT8^ACC8||^^^ALL\rL|1|N\r");
                string answer = Astm1381Device.Receive(dev);
                var status = h.WaitFor<xwmStatus>();
                Assert.Equal(order.MessageUid, status.RefMessageUid);
                Assert.Equal(kvStatusCode.OPERATION_SUCCESS, status.StatusCode);
                var sent = new xAstmStorage();
                Assert.True(sent.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(answer))));
                var p = sent.Header.Patients[0];
                Assert.Equal("DOE,JANE", p.f06_Patient.c01_LastName);
                Assert.Equal(new[] { "GLU", "NA" }, p.Orders.Select(o => o.f05_TestIds[0].c04_TestCode));
                Assert.Equal(new[] { "ACC8", "1", "1" }, p.Orders[0].f03_SpecimenIds);
                Assert.Equal("1", p.Orders[0].f16_SpecimenDescriptor.c01_SpecimenType);
            }
        }

        [Fact]
        public void J008_2_QueryWithoutOrderGetsAnEmptyAnswer()
        {
            using (var dev = new DevicePlayer())
            using (var h = Start(dev))
            {
                Astm1381Device.Send(dev, "H|\\^&\rQ|1|NOBODY^X||^^^ALL\rL|1|N\r");
                Assert.Equal("H|\\^&\rL|1|N\r", Astm1381Device.Receive(dev));
            }
        }
    }
}
