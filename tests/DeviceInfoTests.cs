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
        [InlineData("J008.3", "prineTia.Translator.CLC800.QuaritoCLC800, prineTia.Translator.CLC800", kvDeviceType.MAIN_ANALYZER)]
        [InlineData("J082.2", "prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia", kvDeviceType.ANALYZER)]
        [InlineData("J087.2", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", kvDeviceType.Analyzer)]
        [InlineData("J068.2", "prineTia.Translator.LabPro.QuaritoLabPro, prineTia.Translator.LabPro", kvDeviceType.Immunoassay)]
        [InlineData("J069.2", "prineTia.Translator.LabProt.QuaritoLabProt, prineTia.Translator.LabProt", kvDeviceType.PhenoProfiler)]
        [InlineData("J084.3", "prineTia.Translator.VitrosKermit.QuaritoVitrosKermit, prineTia.Translator.VitrosKermit", kvDeviceType.GenericDevice)]
        [InlineData("J040.2", "prineTia.Translator.ABI7500.QuaritoABI7500, prineTia.Translator.ABI7500", kvDeviceType.Unknown)]
        [InlineData("J045.2", "prineTia.Translator.BioerFQD.QuaritoBioerFQD, prineTia.Translator.BioerFQD", kvDeviceType.METER)]
        [InlineData("J067.2", "prineTia.Translator.IntelliQube.QuaritoIntelliQube, prineTia.Translator.IntelliQube", kvDeviceType.IMPORTER)]
        [InlineData("J080.2", "prineTia.Translator.PgxResults.QuaritoPgxResults, prineTia.Translator.PgxResults", kvDeviceType.DEVTYPE_DEVICE_INTERFACE)]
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
