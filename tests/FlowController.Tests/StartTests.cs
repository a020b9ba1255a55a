/*
 * Checks the start screen in the headless host: the title, the scan button and fifteen numbered
 * tabs, with no device control panel shown before a connection. It then sets a battery version on
 * tab 1 and expects batteryVisible after one second. The assembly attribute turns off parallel
 * runs, since tests share the page's static per-tab state.
 */
using FlowController;
using MauiHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowController.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppStartsWithFifteenTabsAndScanButtonAndRunsTheMainLoop()
        {
            using var host = new Host();
            var screen = host.Run("screen");

            Assert.Contains("#TitleLabel \"DEVICE CONTROLLER\"", screen);
            Assert.Contains("#ScanDevicesButton \"SCAN DEVICES\"", screen);
            for (int tab = 1; tab <= 15; tab++)
            {
                Assert.Contains($"(tap) \"{tab}\"", screen);
            }
            Assert.DoesNotContain("#ControlPanel", screen);
            Assert.DoesNotContain("#RockerControlPanel", screen);
            Assert.DoesNotContain("#BiosensorControlPanel", screen);

            host.OnUi(() => MainPage.flowcontrollerVariables[0].batteryVersion = 1);
            host.Run("wait 1");
            Assert.True(host.OnUi(() => MainPage.flowcontrollerVariables[0].batteryVisible));
        }
    }
}
