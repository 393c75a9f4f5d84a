/*
 * Runs one theory case for each translator type listed. Each engine module is started against a
 * port where no device listens yet, so its first outgoing connect fails and it must keep trying. A
 * DevicePlayer then opens that port and counts the connections it accepts. After the device drops
 * the link, exactly one new connection must follow.
 */
using System;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>
    /// The parts on the client TCP connector, each with its own names for a lost link and a failed
    /// connect: a device that comes up after the engine is connected, and connected again after it
    /// closed the link.
    /// </summary>
    public class ReconnectTests
    {
        [Theory]
        [InlineData("prineTia.Translator.TosohG8.QuaritoTosohG8, prineTia.Translator.TosohG8")]
        [InlineData("prineTia.Translator.EdenHXX.QuaritoEdenHXX, prineTia.Translator.EdenHXX")]
        [InlineData("prineTia.Translator.Integra.QuaritoIntegra, prineTia.Translator.Integra")]
        [InlineData("prineTia.Translator.AWAce.QuaritoAWAce, prineTia.Translator.AWAce")]
        [InlineData("prineTia.Translator.ACL100.QuaritoACL100, prineTia.Translator.ACL100")]
        [InlineData("prineTia.Translator.Centaur.QuaritoCentaur, prineTia.Translator.Centaur")]
        [InlineData("prineTia.Translator.Coagsense.QuaritoCoagsense, prineTia.Translator.Coagsense")]
        [InlineData("prineTia.Translator.Printer.QuaritoPrinter, prineTia.Translator.Printer")]
        [InlineData("prineTia.Translator.Biolis.QuaritoBiolis, prineTia.Translator.Biolis")]
        [InlineData("prineTia.Translator.BS480.QuaritoBS480, prineTia.Translator.BS480")]
        [InlineData("prineTia.Translator.CLC6410.QuaritoCLC6410, prineTia.Translator.CLC6410")]
        [InlineData("prineTia.Translator.Cobas6000.QuaritoCobas6000, prineTia.Translator.Cobas6000")]
        [InlineData("prineTia.Translator.Dimension.QuaritoDimension, prineTia.Translator.Dimension")]
        [InlineData("prineTia.Translator.e411.Tpme411, prineTia.Translator.e411")]
        [InlineData("prineTia.Translator.Maglumi800.Maglumi800, prineTia.Translator.Maglumi800")]
        [InlineData("prineTia.Translator.QIAstatDx.QuaritoQIAstatDx, prineTia.Translator.QIAstatDx")]
        [InlineData("prineTia.Translator.QuidelSofia.QuaritoQuidelSofia, prineTia.Translator.QuidelSofia")]
        [InlineData("prineTia.Translator.VitrosKermit.QuaritoVitrosKermit, prineTia.Translator.VitrosKermit")]
        [InlineData("prineTia.Translator.WatersHPLC.QuaritoWatersHPLC, prineTia.Translator.WatersHPLC")]
        public void LateDeviceIsConnectedAndConnectedAgainAfterItClosedTheLink(string translatorType_)
        {
            // Picked before anything listens on it, so the engine's first connect attempt has
            // nowhere to go.
            int port = EngineHarness.FreePort();
            using (var h = new EngineHarness())
            {
                h.Start(EngineHarness.Module(Guid.NewGuid(), "dev", translatorType_, port, "param.download_type = QueryBased"));
                // The device-info message shows the module has started before the device is
                // brought up.
                h.WaitFor<xwmDeviceInfo>();
                Thread.Sleep(500); // the first connect has failed
                using (var device = new DevicePlayer(port))
                {
                    Assert.True(device.WaitForConnections(1), "not connected once the device was up");
                    // The device side closes the link, which the engine has to notice and answer
                    // with a reconnect.
                    device.Drop();
                    Assert.True(device.WaitForConnections(2), "not connected again after the device closed the link");
                    Thread.Sleep(500);
                    // A wait of 0 only reads the count: after the pause, a third connection would
                    // mean the engine reconnected twice for one loss.
                    Assert.False(device.WaitForConnections(3, 0), "connected twice after one loss");
                }
            }
        }
    }
}
