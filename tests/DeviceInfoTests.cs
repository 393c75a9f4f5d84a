using System;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>Each part answers the engine's device-info request; the engine hands it on to the data server.</summary>
    public class DeviceInfoTests
    {
        [Theory]
        [InlineData("J002.3", "prineTia.Translator.TosohG8.QuaritoTosohG8, prineTia.Translator.TosohG8", kvDeviceType.HostInterface)]
        [InlineData("J005.2", "prineTia.Translator.EdenHXX.QuaritoEdenHXX, prineTia.Translator.EdenHXX", kvDeviceType.Datastore)]
        [InlineData("J031.2", "prineTia.Translator.Coagsense.QuaritoCoagsense, prineTia.Translator.Coagsense", kvDeviceType.Instrument)]
        [InlineData("J034.2", "prineTia.Translator.Printer.QuaritoPrinter, prineTia.Translator.Printer", kvDeviceType.PRINTER)]
        [InlineData("J036.2", "prineTia.Translator.StreckESR.QuaritoStreckESR, prineTia.Translator.StreckESR", kvDeviceType.Analyzer)]
        [InlineData("J046.3", "prineTia.Translator.Biolis.QuaritoBiolis, prineTia.Translator.Biolis", kvDeviceType.TSDT_ANALYZER)]
        [InlineData("J049.3", "prineTia.Translator.CLC6410.QuaritoCLC6410, prineTia.Translator.CLC6410", kvDeviceType.Messaging)]
        [InlineData("J050.3", "prineTia.Translator.Cobas6000.QuaritoCobas6000, prineTia.Translator.Cobas6000", kvDeviceType.Translator)]
        [InlineData("J055.3", "prineTia.Translator.e411.Tpme411, prineTia.Translator.e411", kvDeviceType.Translator)]
        [InlineData("J082.2", "prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia", kvDeviceType.ANALYZER)]
        [InlineData("J087.2", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", kvDeviceType.Analyzer)]
        public void DeviceInfoReachesTheDataServer(string job_, string translatorType_, kvDeviceType deviceType_)
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(uid, "dev", translatorType_, EngineHarness.FreePort(), "param.download_type = QueryBased"));
                var info = h.WaitFor<xwmDeviceInfo>().DevInfo;
                Assert.Equal(uid, info.DeviceUid);
                Assert.Equal(deviceType_, info.DeviceType);
                Assert.Equal("dev", info.DeviceName);
                Assert.Equal("dev under test", info.DeviceDesc);
            }
        }
    }
}
