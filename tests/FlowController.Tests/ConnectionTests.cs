/*
 * Checks scanning, connecting, disconnecting and tab switching against simulated devices through
 * the headless host's text commands. The screen output is checked together with the simulator's
 * IsConnected and the app's per-slot bluetooth[i].bluetoothConnected, read on the UI thread
 * through OnUi. Slot index i belongs to tab i+1. One test runs a connection on a background task
 * so that a tab tap can land while it is still in progress.
 */
using System.Text.RegularExpressions;
using FlowController;
using MauiHost;
using Microsoft.Maui.Headless;
using Plugin.BLE.Simulation;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ScanListsTheNamedDevicesOnlyAndBluetoothOffGivesAnAlert()
        {
            using var host = new Host();
            host.Run("tap SCAN DEVICES");
            host.Run("wait 0.5");
            var screen = host.Run("screen");

            // Six rows, one per named simulated device, and the row with the unnamed Bluetooth
            // entry below is not shown.
            Assert.Contains("ListView #foundBLEDevicesListView 6 items", screen);
            foreach (var name in new[] { "FlowController_01", "FlowController_02", "Rocker_01", "Rocker_02", "Biosensor_01", "Biosensor_02" })
            {
                Assert.Contains($"\"{name}\"", screen);
            }
            Assert.DoesNotContain("Bluetooth 24:0A", screen);

            // With the radio off, scanning must raise an alert and leave the tab on its scan
            // state.
            host.Run("bluetooth off");
            var output = host.Run("tap SCAN DEVICES");
            Assert.Contains("alert: \"Bluetooth\" \"Bluetooth is turned off. Please enable it and try again.\"", output);
            host.Run("answer OK");
            Assert.Contains("\"SCAN DEVICES\"", host.Run("screen"));
        }

        [Fact]
        public void ConnectingShowsTheFlowControllerAndTheSameDeviceInAnotherTabGivesAlreadyConnected()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            var screen = host.Run("screen");

            Assert.Contains("#TitleLabel \"FLOWCONTROLLER\"", screen);
            Assert.Contains("#labelBLEDeviceConected \"FlowController_01 connected\"", screen);
            Assert.Contains("VerticalStackLayout #ControlPanel", screen);
            Assert.Contains("#SequenceIndicatorLED", screen);
            Assert.Contains("#SaveDataIndicatorLED", screen);
            // The simulated device must also see the connection, not just the screen.
            Assert.True(DeviceSimulator.Find("FlowController_01").IsConnected);

            // MAUI raises both ItemSelected and ItemTapped, and each asks to connect: answer every alert.
            var output = Connect(host, 2, "FlowController_01");
            Assert.Contains("alert: \"Already connected\" \"This device is already connected in slot 1.", output);
            host.Run("answer OK");
            host.Run("answer OK");
            screen = host.Run("screen");
            // The refused second connection leaves tab 2 on the generic title and its slot
            // unconnected, while slot 1 keeps its device.
            Assert.Contains("#TitleLabel \"DEVICE CONTROLLER\"", screen);
            Assert.False(host.OnUi(() => MainPage.bluetooth[1].bluetoothConnected));
            Assert.True(host.OnUi(() => MainPage.bluetooth[0].bluetoothConnected));
        }

        [Fact]
        public void DisconnectReturnsTheTabToScanDevices()
        {
            using var host = new Host();
            Connect(host, 1, "Rocker_02");
            Assert.Contains("#TitleLabel \"ROCKER\"", host.Run("screen"));

            host.Run("tap DISCONNECT");
            var screen = host.Run("screen");
            Assert.Contains("#TitleLabel \"DEVICE CONTROLLER\"", screen);
            Assert.Contains("#ScanDevicesButton \"SCAN DEVICES\"", screen);
            Assert.DoesNotContain("DISCONNECT", screen);
            Assert.DoesNotContain("#RockerControlPanel", screen);
            Assert.False(DeviceSimulator.Find("Rocker_02").IsConnected);
        }

        [Fact]
        public void EachTabKeepsItsOwnDeviceTitleAndPanels()
        {
            using var host = new Host();
            // Each tuple lists a tab, the device connected in it, and the title and panel expected
            // there.
            var tabs = new[]
            {
                (tab: 1, name: "FlowController_02", title: "FLOWCONTROLLER", panel: "#ControlPanel"),
                (tab: 2, name: "Rocker_01", title: "ROCKER", panel: "#RockerControlPanel"),
                (tab: 3, name: "Biosensor_01", title: "BIOSENSOR", panel: "#BiosensorControlPanel"),
            };
            foreach (var t in tabs)
            {
                Connect(host, t.tab, t.name);
            }
            // Gives every connection time to settle before the tabs are compared.
            host.Run("wait 1");

            // Visits the tabs out of order and returns to the first, so a tab showing stale state
            // from the previous tab would be caught.
            foreach (var t in new[] { tabs[0], tabs[2], tabs[1], tabs[0] })
            {
                host.Run($"tap {t.tab}");
                var screen = host.Run("screen");
                Assert.Contains($"#TitleLabel \"{t.title}\"", screen);
                Assert.Contains($"#labelBLEDeviceConected \"{t.name} connected\"", screen);
                foreach (var other in tabs.Where(o => o.tab != t.tab))
                {
                    Assert.DoesNotContain("VerticalStackLayout " + other.panel, screen);
                }
                Assert.Contains("VerticalStackLayout " + t.panel, screen);
            }

            host.Run("tap 3");
            host.Run("tap PLOT");
            // The plot panel opened on tab 3 must not show once tab 2 is selected.
            Assert.Contains("#BiosensorPlotPanel", host.Run("screen"));
            host.Run("tap 2");
            Assert.DoesNotContain("#BiosensorPlotPanel", host.Run("screen"));
        }

        [Fact]
        public async Task ATabTappedWhileConnectingLeavesTheDeviceInTheTabThatConnectedIt()
        {
            using var host = new Host();
            host.Run("tap SCAN DEVICES");
            // Reads the list index of FlowController_01 from the "[n] \"name\"" row text.
            var row = Regex.Match(host.Run("screen"), @"\[(\d+)\] ""FlowController_01""").Groups[1].Value;
            // The item tap runs on another thread so that the tab tap below can arrive while the
            // connection is still in progress.
            var connecting = Task.Run(() => host.Run("item foundBLEDevicesListView " + row));
            // Polls for up to 5000 ms until the UI thread reports a user operation in progress, so
            // the tab tap is sure to fall inside the connection.
            Assert.True(SpinWait.SpinUntil(() => host.OnUi(() => UiThread.Current.UserOperations) > 0, 5000));
            host.Run("tap 2");
            await connecting;

            // The device still lands in slot 0, the tab that started the connection, and slot 1
            // stays empty.
            Assert.True(host.OnUi(() => MainPage.bluetooth[0].bluetoothConnected));
            Assert.False(host.OnUi(() => MainPage.bluetooth[1].bluetoothConnected));
            Assert.DoesNotContain("#labelBLEDeviceConected", host.Run("screen"));
            host.Run("tap 1");
            Assert.Contains("#labelBLEDeviceConected \"FlowController_01 connected\"", host.Run("screen"));
        }

        [Fact]
        public void DeveloperButtonShowsTheLogLineAfterTheEleventhTap()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            // Ten taps must not be enough to show the log line.
            for (int i = 0; i < 10; i++)
            {
                host.Run("tap DeveloperButton");
            }
            Assert.DoesNotContain("#labelBLECommunication", host.Run("screen"));

            host.Run("tap DeveloperButton");
            host.Run("wait 1");
            // The log line is a date_time stamp followed by a raw status frame, which begins with
            // V and contains ";F".
            Assert.Matches("#labelBLECommunication \"\\d{8}_\\d{6}: V[^\"]*;F", host.Run("screen"));
        }
    }
}
