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
        [InlineData("J087.2", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", kvDeviceType.Analyzer)]
        [InlineData("J014.2", "prineTia.Translator.SelriMex.QuaritoSelriMex, prineTia.Translator.SelriMex", kvDeviceType.XLateHL7)]
        [InlineData("J039.2", "prineTia.Translator.SDB2400.SDB2400, prineTia.Translator.SDB2400", kvDeviceType.Device)]
        [InlineData("J058.2", "prineTia.Translator.pelroZa.TpmpelroZa, prineTia.Translator.pelroZa", kvDeviceType.HL7_APP)]
        [InlineData("J059.2", "prineTia.Translator.dorreZoOrders.TpmeMdOrders, prineTia.Translator.dorreZoOrders", kvDeviceType.ITS_SIMPLE_GENERAL)]
        [InlineData("J076.2", "prineTia.Translator.LanveNia.TmpLanveNia, prineTia.Translator.LanveNia", kvDeviceType.InterfaceEngine)]
        [InlineData("J079.2", "prineTia.Translator.PgxOrders.QuaritoPgxOrders, prineTia.Translator.PgxOrders", kvDeviceType.Module)]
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
