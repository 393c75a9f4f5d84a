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
