using System;
using System.Linq;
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
        [InlineData("J087.2", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", kvDeviceType.Analyzer)]
        [InlineData("J047.3", "prineTia.Translator.BS480.QuaritoBS480, prineTia.Translator.BS480", kvDeviceType.Both)]
        [InlineData("J081.3", "prineTia.Translator.QIAstatDx.QuaritoQIAstatDx, prineTia.Translator.QIAstatDx", kvDeviceType.prineTiaTranslator)]
        [InlineData("J064.4", "prineTia.Translator.H60.QuaritoH60, prineTia.Translator.H60", kvDeviceType.Device, "param.service_host = 127.0.0.1", "param.service_port = {port}")]
        public void DeviceInfoReachesTheDataServer(string job_, string translatorType_, kvDeviceType deviceType_, params string[] lines_)
        {
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                // lines_: more settings of the module; "{port}" stands for a free loopback port
                var lines = new[] { "param.download_type = QueryBased" }.Concat(lines_.Select(l => l.Replace("{port}", EngineHarness.FreePort().ToString()))).ToArray();
                h.Start(EngineHarness.Module(uid, "dev", translatorType_, EngineHarness.FreePort(), lines));
                var info = h.WaitFor<xwmDeviceInfo>().DevInfo;
                Assert.Equal(uid, info.DeviceUid);
                Assert.Equal(deviceType_, info.DeviceType);
                Assert.Equal("dev", info.DeviceName);
                Assert.Equal("dev under test", info.DeviceDesc);
            }
        }
    }
}
