/*
 * Checks that each translator type, loaded as a module in a fresh engine harness, reports its
 * device info and that the engine passes it to the data server as an xwmDeviceInfo. The theory
 * builds one module per row from the row's assembly-qualified type name and extra setting lines.
 * It then waits for the first device info the data server sees and compares its uid, device type,
 * name and description with the row and the module definition. A second test puts a module whose
 * type cannot be loaded ahead of a good one and checks that the good one still reports. Each case
 * uses its own harness inside a using block.
 */
using System;
using System.Linq;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>Each part answers the engine's device-info request; the engine hands it on to the data server.</summary>
    public class DeviceInfoTests
    {
        /// <summary>
        /// Each row gives a job tag that xUnit shows in the case name, the translator's
        /// assembly-qualified type name, the device type that translator must report, and any extra
        /// setting lines. The device type is compared for exact equality, so the expected value
        /// belongs to that translator alone and cannot be copied from a neighbouring row. Most rows
        /// need no extra lines. The H60 row adds a loopback service host and a service port written
        /// as the {port} placeholder. The xPortalServer row adds connector.listen set to true.
        /// </summary>
        [Theory]
        [InlineData("J002.3", "prineTia.Translator.TosohG8.QuaritoTosohG8, prineTia.Translator.TosohG8", kvDeviceType.HostInterface)]
        [InlineData("J005.2", "prineTia.Translator.EdenHXX.QuaritoEdenHXX, prineTia.Translator.EdenHXX", kvDeviceType.Datastore)]
        [InlineData("J031.2", "prineTia.Translator.Coagsense.QuaritoCoagsense, prineTia.Translator.Coagsense", kvDeviceType.Instrument)]
        [InlineData("J034.2", "prineTia.Translator.Printer.QuaritoPrinter, prineTia.Translator.Printer", kvDeviceType.PRINTER)]
        [InlineData("J036.2", "prineTia.Translator.StreckESR.QuaritoStreckESR, prineTia.Translator.StreckESR", kvDeviceType.Analyzer)]
        [InlineData("J008.3", "prineTia.Translator.CLC800.QuaritoCLC800, prineTia.Translator.CLC800", kvDeviceType.MAIN_ANALYZER)]
        [InlineData("J046.3", "prineTia.Translator.Biolis.QuaritoBiolis, prineTia.Translator.Biolis", kvDeviceType.TSDT_ANALYZER)]
        [InlineData("J049.3", "prineTia.Translator.CLC6410.QuaritoCLC6410, prineTia.Translator.CLC6410", kvDeviceType.Messaging)]
        [InlineData("J050.3", "prineTia.Translator.Cobas6000.QuaritoCobas6000, prineTia.Translator.Cobas6000", kvDeviceType.Translator)]
        [InlineData("J055.3", "prineTia.Translator.e411.Tpme411, prineTia.Translator.e411", kvDeviceType.Translator)]
        [InlineData("J082.2", "prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia", kvDeviceType.ANALYZER)]
        [InlineData("J006.3", "prineTia.Translator.Integra.QuaritoIntegra, prineTia.Translator.Integra", kvDeviceType.Analyzer)]
        [InlineData("J019.3", "prineTia.Translator.ACL100.QuaritoACL100, prineTia.Translator.ACL100", kvDeviceType.Validator)]
        [InlineData("J044.3", "prineTia.Translator.AU400e.QuaritoAU400e, prineTia.Translator.AU400e", kvDeviceType.DEV_TYPE_ANALYZER)]
        [InlineData("J054.3", "prineTia.Translator.Dimension.QuaritoDimension, prineTia.Translator.Dimension", kvDeviceType.Translator)]
        [InlineData("J070.3", "prineTia.Translator.Maglumi800.Maglumi800, prineTia.Translator.Maglumi800", kvDeviceType.LabController)]
        [InlineData("J087.2", "prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC", kvDeviceType.Analyzer)]
        [InlineData("J068.2", "prineTia.Translator.LabPro.QuaritoLabPro, prineTia.Translator.LabPro", kvDeviceType.Immunoassay)]
        [InlineData("J069.2", "prineTia.Translator.LabProt.QuaritoLabProt, prineTia.Translator.LabProt", kvDeviceType.PhenoProfiler)]
        [InlineData("J084.3", "prineTia.Translator.VitrosKermit.QuaritoVitrosKermit, prineTia.Translator.VitrosKermit", kvDeviceType.GenericDevice)]
        [InlineData("J040.2", "prineTia.Translator.ABI7500.QuaritoABI7500, prineTia.Translator.ABI7500", kvDeviceType.Unknown)]
        [InlineData("J045.2", "prineTia.Translator.BioerFQD.QuaritoBioerFQD, prineTia.Translator.BioerFQD", kvDeviceType.METER)]
        [InlineData("J067.2", "prineTia.Translator.IntelliQube.QuaritoIntelliQube, prineTia.Translator.IntelliQube", kvDeviceType.IMPORTER)]
        [InlineData("J080.2", "prineTia.Translator.PgxResults.QuaritoPgxResults, prineTia.Translator.PgxResults", kvDeviceType.DEVTYPE_DEVICE_INTERFACE)]
        [InlineData("J020.2", "prineTia.Translator.DrabeRexResults.QuaritoDrabeRexResults, prineTia.Translator.DrabeRexResults", kvDeviceType.Hl7DeviceGeneral)]
        [InlineData("J022.2", "prineTia.Translator.MitaLix.QuaritoMitaLix, prineTia.Translator.MitaLix", kvDeviceType.Imaging)]
        [InlineData("J023.2", "prineTia.Translator.SystemEdxBilling.QuaritoSystemEdxBilling, prineTia.Translator.SystemEdxBilling", kvDeviceType.Generic)]
        [InlineData("J026.2", "prineTia.Translator.ZenteRo.QuaritoZenteRo, prineTia.Translator.ZenteRo", kvDeviceType.BILLING)]
        [InlineData("J028.2", "prineTia.Translator.GarlaTo.QuaritoGarlaTo, prineTia.Translator.GarlaTo", kvDeviceType.kvBilling)]
        [InlineData("J038.2", "prineTia.Translator.SolraLio.QuaritoSolraLio, prineTia.Translator.SolraLio", kvDeviceType.Translator)]
        [InlineData("J042.2", "prineTia.Translator.ObmelorOrders.QuaritoObmelorOrders, prineTia.Translator.ObmelorOrders", kvDeviceType.RADIOLOGY)]
        [InlineData("J043.2", "prineTia.Translator.TalveNix.QuaritoTalveNix, prineTia.Translator.TalveNix", kvDeviceType.dtRobotic)]
        [InlineData("J048.2", "prineTia.Translator.SolneVan.QuaritoSolneVan, prineTia.Translator.SolneVan", kvDeviceType.kvTranslator)]
        [InlineData("J052.2", "prineTia.Translator.CureMdOrders.QuaritoCureMdOrders, prineTia.Translator.CureMdOrders", kvDeviceType.dtInterface)]
        [InlineData("J053.2", "prineTia.Translator.CureMdResults.QuaritoCureMdResults, prineTia.Translator.CureMdResults", kvDeviceType.DeviceTypeHl7Translator)]
        [InlineData("J056.2", "prineTia.Translator.EvroMex.QuaritoEvroMex, prineTia.Translator.EvroMex", kvDeviceType.Parser)]
        [InlineData("J060.2", "prineTia.Translator.dorreZoResults.TpmeMdResults, prineTia.Translator.dorreZoResults", kvDeviceType.QuaritoOrderEntry)]
        [InlineData("J062.2", "prineTia.Translator.EpicOrders.QuaritoEpicOrders, prineTia.Translator.EpicOrders", kvDeviceType.TRANSLATOR)]
        [InlineData("J063.2", "prineTia.Translator.EpicResults.QuaritoEpicResults, prineTia.Translator.EpicResults", kvDeviceType.Emr)]
        [InlineData("J072.2", "prineTia.Translator.CybeVia.QuaritoCybeVia, prineTia.Translator.CybeVia", kvDeviceType.Translator)]
        [InlineData("J073.2", "prineTia.Translator.WelriTorOrders.QuaritoWelriTorOrders, prineTia.Translator.WelriTorOrders", kvDeviceType.Workstation)]
        [InlineData("J074.2", "prineTia.Translator.ObdeLin.QuaritoObdeLin, prineTia.Translator.ObdeLin", kvDeviceType.Translator)]
        [InlineData("J075.2", "prineTia.Translator.GarveDor.QuaritoGarveDor, prineTia.Translator.GarveDor", kvDeviceType.Middleware)]
        [InlineData("J077.2", "prineTia.Translator.TelteTro.QuaritoTelteTro, prineTia.Translator.TelteTro", kvDeviceType.XLATOR)]
        [InlineData("J078.2", "prineTia.Translator.TorroZa.QuaritoTorroZa, prineTia.Translator.TorroZa", kvDeviceType.DT_THIRDPART)]
        [InlineData("J088.2", "prineTia.Translator.WellSkyOrders.QuaritoWellSkyOrders, prineTia.Translator.WellSkyOrders", kvDeviceType.LIS)]
        [InlineData("J047.3", "prineTia.Translator.BS480.QuaritoBS480, prineTia.Translator.BS480", kvDeviceType.Both)]
        [InlineData("J081.3", "prineTia.Translator.QIAstatDx.QuaritoQIAstatDx, prineTia.Translator.QIAstatDx", kvDeviceType.prineTiaTranslator)]
        [InlineData("J064.4", "prineTia.Translator.H60.QuaritoH60, prineTia.Translator.H60", kvDeviceType.Device, "param.service_host = 127.0.0.1", "param.service_port = {port}")]
        [InlineData("J014.2", "prineTia.Translator.SelriMex.QuaritoSelriMex, prineTia.Translator.SelriMex", kvDeviceType.XLateHL7)]
        [InlineData("J039.2", "prineTia.Translator.SDB2400.SDB2400, prineTia.Translator.SDB2400", kvDeviceType.Device)]
        [InlineData("J058.2", "prineTia.Translator.pelroZa.TpmpelroZa, prineTia.Translator.pelroZa", kvDeviceType.HL7_APP)]
        [InlineData("J059.2", "prineTia.Translator.dorreZoOrders.TpmeMdOrders, prineTia.Translator.dorreZoOrders", kvDeviceType.ITS_SIMPLE_GENERAL)]
        [InlineData("J076.2", "prineTia.Translator.LanveNia.TmpLanveNia, prineTia.Translator.LanveNia", kvDeviceType.InterfaceEngine)]
        [InlineData("J079.2", "prineTia.Translator.PgxOrders.QuaritoPgxOrders, prineTia.Translator.PgxOrders", kvDeviceType.Module)]
        [InlineData("J015.2", "prineTia.Translator.EmuCD1800.quaritoEmuCD1800, prineTia.Translator.EmuCD1800", kvDeviceType.PLUGIN_TRANSLATOR)]
        [InlineData("J018.3", "prineTia.Translator.AWAce.QuaritoAWAce, prineTia.Translator.AWAce", kvDeviceType.Analyzer)]
        [InlineData("J024.3", "prineTia.Translator.Centaur.QuaritoCentaur, prineTia.Translator.Centaur", kvDeviceType.Instrument)]
        [InlineData("J051.2", "prineTia.Translator.CtAdvantus.QuaritoCtAdvantus, prineTia.Translator.CtAdvantus", kvDeviceType.Http)]
        [InlineData("J033.4", "prineTia.Translator.MergePatientPortal.QuaritoMergePatientPortal, prineTia.Translator.MergePatientPortal", kvDeviceType.Translator)]
        [InlineData("J007.3", "prineTia.Translator.Ruby.Ruby, prineTia.Translator.Ruby", kvDeviceType.Instrument)]
        [InlineData("J011.3", "prineTia.Translator.DxH800.DxH800, prineTia.Translator.DxH800", kvDeviceType.Instrument)]
        [InlineData("J012.3", "prineTia.Translator.Cepheid.Cepheid, prineTia.Translator.Cepheid", kvDeviceType.Instrument)]
        [InlineData("J013.2", "prineTia.Translator.IDNOW.IDNOW, prineTia.Translator.IDNOW", kvDeviceType.Instrument)]
        [InlineData("J016.3", "prineTia.Translator.ErbaXL400.ErbaXL400, prineTia.Translator.ErbaXL400", kvDeviceType.Instrument)]
        [InlineData("J017.2", "prineTia.Translator.SelneDor.SelneDor, prineTia.Translator.SelneDor", kvDeviceType.Instrument)]
        [InlineData("J021.2", "prineTia.Translator.AbaxisAstm.AbaxisAstm, prineTia.Translator.AbaxisAstm", kvDeviceType.Instrument)]
        [InlineData("J025.3", "prineTia.Translator.SysmexCA6XX.SysmexCA6XX, prineTia.Translator.SysmexCA6XX", kvDeviceType.Instrument)]
        [InlineData("J032.2", "prineTia.Translator.TeldeTra.TeldeTra, prineTia.Translator.TeldeTra", kvDeviceType.Instrument)]
        [InlineData("J057.3", "prineTia.Translator.Elite.Elite, prineTia.Translator.Elite", kvDeviceType.Instrument)]
        [InlineData("J066.3", "prineTia.Translator.Indiko.Indiko, prineTia.Translator.Indiko", kvDeviceType.Instrument)]
        [InlineData("J083.3", "prineTia.Translator.ToshoAIA.ToshoAIA, prineTia.Translator.ToshoAIA", kvDeviceType.Instrument)]
        [InlineData("J085.3", "prineTia.Translator.VitrosX600.VitrosX600, prineTia.Translator.VitrosX600", kvDeviceType.Instrument)]
        [InlineData("J086.3", "prineTia.Translator.VTwin.VTwin, prineTia.Translator.VTwin", kvDeviceType.Instrument)]
        [InlineData("J037.3", "prineTia.Translator.xPortalServer.TpmxPortalServer, prineTia.Translator.xPortalServer", kvDeviceType.PORTALSERVER, "connector.listen = true")]
        [InlineData("J041.3", "prineTia.Translator.SolmeNex.QuaritoSolmeNex, prineTia.Translator.SolmeNex", kvDeviceType.HostType)]
        [InlineData("J071.2", "prineTia.Translator.JalreTo.QuaritoJalreTo, prineTia.Translator.JalreTo", kvDeviceType.DEV_GENERIC)]
        public void DeviceInfoReachesTheDataServer(string job_, string translatorType_, kvDeviceType deviceType_, params string[] lines_)
        {
            // A fresh uid per case, so the device info checked below can only come from the module
            // built in this case.
            var uid = Guid.NewGuid();
            // Disposed at the end of each case, so every row starts with a new harness and cannot
            // pick up device info left from an earlier row.
            using (var h = new EngineHarness())
            {
                // lines_: more settings of the module; "{port}" stands for a free loopback port
                var lines = new[] { "param.download_type = QueryBased" }.Concat(lines_.Select(l => l.Replace("{port}", EngineHarness.FreePort().ToString()))).ToArray();
                // Every module gets param.download_type = QueryBased ahead of the row's own lines,
                // and each {port} in those lines becomes the number from its own FreePort call.
                // The module's listening port comes from a separate FreePort call. For the H60
                // row, the array handed to Module holds three lines: the QueryBased line, the
                // loopback service host, and a service port set to whatever FreePort returned.
                h.Start(EngineHarness.Module(uid, "dev", translatorType_, EngineHarness.FreePort(), lines));
                // Takes the first xwmDeviceInfo that reaches the data server; its DevInfo holds
                // the fields the module answered with.
                var info = h.WaitFor<xwmDeviceInfo>().DevInfo;
                // A matching uid shows the engine passed on the info from the module it was
                // configured with, not from some other source.
                Assert.Equal(uid, info.DeviceUid);
                // The enum value must equal the row's expected device type exactly.
                Assert.Equal(deviceType_, info.DeviceType);
                // Name and description follow the module definition: a module named "dev" is
                // expected to report the description "dev under test".
                Assert.Equal("dev", info.DeviceName);
                Assert.Equal("dev under test", info.DeviceDesc);
            }
        }

        /// <summary>
        /// A module definition whose type cannot be loaded must not stop the engine from starting
        /// the other modules.
        /// </summary>
        [Fact]
        public void AModuleThatCannotBeMadeLeavesTheOthersRunning()
        {
            // Only the good module gets this uid; the bad one gets a throwaway Guid, so its
            // report, if any, could never match.
            var uid = Guid.NewGuid();
            using (var h = new EngineHarness())
            {
                // Module returns configuration text, so two definitions joined with + give the
                // engine two modules. The one naming a type in an assembly that does not exist
                // comes first, so its load is tried before the TosohG8 module is reached.
                h.Start(EngineHarness.Module(Guid.NewGuid(), "bad", "prineTia.Translator.NoSuch.Thing, prineTia.Translator.NoSuch", EngineHarness.FreePort()) +
                    EngineHarness.Module(uid, "dev", "prineTia.Translator.TosohG8.QuaritoTosohG8, prineTia.Translator.TosohG8", EngineHarness.FreePort(), "param.download_type = QueryBased"));
                // The first device info the data server receives must come from the good module,
                // which shows that the failed load neither stopped startup nor sent a report of
                // its own first.
                Assert.Equal(uid, h.WaitFor<xwmDeviceInfo>().DevInfo.DeviceUid);
            }
        }
    }
}
