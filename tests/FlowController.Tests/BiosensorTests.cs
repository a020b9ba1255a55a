/*
 * Drives the biosensor screen through a headless host's text commands ("pick", "enter", "tap",
 * "screen") against simulated Biosensor_01 and Biosensor_02 devices. Each test checks three things
 * together: the frames a device received, the status string it reports, and the rendered screen
 * lines. Measured values on screen use a comma as the decimal separator, so the tests swap it for
 * a dot before parsing with the invariant culture. Waiting goes through the shared Until helper,
 * because measurements and status frames arrive on the device's own schedule.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MauiHost;
using Plugin.BLE.Simulation;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class BiosensorTests
    {
        /// <summary>
        /// Returns the first screen line holding "#name " or an empty string, so a missing control
        /// fails a Contains check instead of throwing. The trailing space keeps a name from
        /// matching a longer name that starts with it.
        /// </summary>
        static string Line(Host host, string name) =>
            host.Run("screen").Split('\n').FirstOrDefault(l => l.Contains("#" + name + " ")) ?? "";

        /// <summary>
        /// Setting both interval entries to 0 is what makes the START frame carry 0 as its third
        /// field. An empty output from the tap means no alert was raised.
        /// </summary>
        static void StartTeerEverySecond(Host host, string button = "START")
        {
            host.Run("pick BiosensorChannel1Picker TEER");
            host.Run("enter BiosensorCh1TeerIntervalHoursEntry 0");
            host.Run("enter BiosensorCh1TeerIntervalMinutesEntry 0");
            Assert.Equal("", host.Run("tap " + button));
        }

        [Fact]
        public void TeerPickedShowsItsPanelStartSendsItsFrameAndMeasurementsFollowTheDevice()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            var device = DeviceSimulator.Find("Biosensor_01");
            // The TEER panel must appear only after TEER is picked and started, not on connection.
            Assert.DoesNotContain("#BiosensorCh1TeerPanel", host.Run("screen"));
            StartTeerEverySecond(host);
            Assert.Contains("#BiosensorCh1TeerPanel", host.Run("screen"));
            Assert.Contains("TEER;CH1;0;12.5;-1;", device.ReceivedFrames);

            // Waiting for the "1s" countdown and then for the value to change guarantees that the
            // checks below read a fresh measurement, not the value first shown.
            Until(host, () => Line(host, "BiosensorCh1TeerNextLabel").Contains("Next measurement in 1s"));
            string first = Line(host, "BiosensorCh1TeerValueEntry");
            Until(host, () => Line(host, "BiosensorCh1TeerValueEntry") != first);
            var screen = host.Run("screen");
            // Four decimals near 1 kΩ, so anything from 0,9900 to 1,0099 passes.
            Assert.Matches("#BiosensorCh1TeerValueEntry \"(0,99|1,00)\\d\\d\"", screen);
            Assert.Contains("#BiosensorCh1TeerOhmsUnit \"kΩ\"", screen);
            Assert.Contains("#BiosensorTemperatureEntry \"37,", screen);
            Assert.Contains("#BiosensorSendButton \"STOP\"", screen);

            // For example "1,002" becomes 1.002, times 1000 is 1002 Ω, which must lie within ±1 %
            // of the Z value the simulator reports.
            double ohms = double.Parse(Regex.Match(screen, "#BiosensorCh1TeerOhmsEntry \"([\\d,]+)\"").Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * 1000;
            double z = double.Parse(Regex.Match(device.Status, ";Z([\\d.]+);").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(ohms, z * 0.99, z * 1.01);

            host.Run("tap STOP");
            // STOP is sent as a lone "!" frame, after which the status no longer carries WA.
            Assert.Equal("!", device.ReceivedFrames.Last());
            Assert.DoesNotContain("WA", device.Status);
        }

        [Fact]
        public void StartWithNoModeGivesNoModeSelectedAndSendsNothing()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            Assert.Contains("alert: \"No mode selected\"", host.Run("tap START"));
            host.Run("answer OK");
            // Frames beginning "N;" may already be present; any other frame would mean START sent
            // a command despite the alert.
            Assert.DoesNotContain(DeviceSimulator.Find("Biosensor_01").ReceivedFrames, f => !f.StartsWith("N;"));
            Assert.Contains("#BiosensorSendButton \"START\"", host.Run("screen"));
        }

        [Fact]
        public void ChannelTwoStartsAndStopsAloneWhileChannelOneGoesOn()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            var device = DeviceSimulator.Find("Biosensor_01");
            StartTeerEverySecond(host, "START CHANNEL 1");
            host.Run("pick BiosensorChannel2Picker pH");
            host.Run("tap START CHANNEL 2");
            // WB in the status and a volt reading on the channel 2 entry together show that
            // channel 2 is running.
            Until(host, () => device.Status.Contains(";WB") && Line(host, "BiosensorCh2PhValueEntry").Contains(" V\""));
            Assert.Contains("PH;CH2;3600;-1;", device.ReceivedFrames);
            Assert.Contains(";WA", device.Status);

            host.Run("tap STOP CHANNEL 2");
            Until(host, () => !device.Status.Contains(";WB"));
            // Stopping channel 2 appears as "!" followed by channel 1's start frame sent again,
            // which is how channel 1 keeps running (WA stays).
            Assert.Equal(new[] { "!", "TEER;CH1;0;12.5;-1;" }, device.ReceivedFrames.TakeLast(2));
            Assert.Contains(";WA", device.Status);
            var screen = host.Run("screen");
            Assert.Contains("#BiosensorStartChannel1Button \"STOP CHANNEL 1\"", screen);
            Assert.Contains("#BiosensorStartChannel2Button \"START CHANNEL 2\"", screen);
        }

        [Fact]
        public void StartStopAllCoversBothBiosensors()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            host.Run("pick BiosensorChannel1Picker Glucose");
            Connect(host, 2, "Biosensor_02");
            host.Run("pick BiosensorChannel2Picker Lactate");
            var one = DeviceSimulator.Find("Biosensor_01");
            var two = DeviceSimulator.Find("Biosensor_02");

            host.Run("tap START / STOP ALL");
            // One tap starts both devices, each in its own picked mode, even though they sit in
            // different tabs.
            Until(host, () => one.Status.Contains(";GLU;I") && two.Status.Contains(";LAC;CH2;I"));
            Until(host, () => Line(host, "BiosensorSendButton").Contains("\"STOP\""));

            host.Run("tap START / STOP ALL");
            // The second tap of the same button stops both: no W marker is left in either status,
            // and each got "!" last.
            Until(host, () => !one.Status.Contains(";W") && !two.Status.Contains(";W"));
            Assert.Equal("!", one.ReceivedFrames.Last());
            Assert.Equal("!", two.ReceivedFrames.Last());
        }

        [Fact]
        public void SaveDataNeedsTheSdCard()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            Connect(host, 2, "Biosensor_02");
            // The test waits until slot 2's sdError flag is set before tapping, so the alert
            // reflects the device's own report.
            Until(host, () => host.OnUi(() => MainPage.biosensorVariables[1].sdError));
            Assert.Contains("alert: \"SD Card Error\"", host.Run("tap SAVE DATA"));
            host.Run("answer OK");
            // The refused save must send no "N;1;" frame to the device lacking a card.
            Assert.DoesNotContain(DeviceSimulator.Find("Biosensor_02").ReceivedFrames, f => f.StartsWith("N;1;"));

            // Tab 1's device has a card, so the same button there gives no alert and the device
            // reports D1.
            host.Run("tap 1");
            Assert.Equal("", host.Run("tap SAVE DATA"));
            Until(host, () => DeviceSimulator.Find("Biosensor_01").Status.Contains(";D1;"));
            Assert.Contains("#BiosensorSdButton \"SAVING DATA...\"", host.Run("screen"));
        }

        [Fact]
        public void RightDragZoomsAChannelPlotShowsZoomOnItsZoomButtonAndLeavesRecoverData()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            StartTeerEverySecond(host);
            host.Run("tap PLOT");
            // The axis text reads "x 0..N."; an upper bound of 5 to 9 means some seconds of data
            // are on the plot before dragging.
            Until(host, () => Regex.IsMatch(Line(host, "BiosensorCh1PlotView"), @"x 0\.\.[5-9]\."));
            Run(host, "drag BiosensorCh1PlotView 250 60 550 240");
            Until(host, () => Line(host, "ResetBiosensorCh1ZoomButton").Contains("\"🔍 ZOOM\""));
            // After the zoom the x range no longer starts at 0.
            Assert.DoesNotContain(" x 0..", Line(host, "BiosensorCh1PlotView"));
            Assert.Contains("\"RECOVER DATA\"", Line(host, "BiosensorCh1RecoverDataButton"));

            host.Run("tap ResetBiosensorCh1ZoomButton");
            // Resetting returns the button to AUTO and the axis to a range from 0.
            Assert.Contains("\"🔄 AUTO\"", Line(host, "ResetBiosensorCh1ZoomButton"));
            Assert.Contains(" x 0..", Line(host, "BiosensorCh1PlotView"));
        }

        [Fact]
        public void PlotShowsChannelPointsTemperatureOverlayAndTapFillsTheStatusLine()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            StartTeerEverySecond(host);
            host.Run("pick BiosensorChannel2Picker pH");
            host.Run("tap START CHANNEL 2");
            host.Run("wait 2.5");
            host.Run("tap PLOT");
            // A "-" in the last channel 2 value shows that a negative volt reading has arrived.
            Until(host, () => Line(host, "BiosensorCh1PlotView").Contains(" 1 plottables") && Line(host, "BiosensorLastCh2Label").Contains("-"));
            // The electrode's volts are negative above pH 7: the auto-scaled view reaches below them.
            var screen = host.Run("screen");
            double bottom = double.Parse(Regex.Match(screen, @"#BiosensorCh2PlotView .* y (-?[\d.]+)\.\.").Groups[1].Value, CultureInfo.InvariantCulture);
            double last = double.Parse(Regex.Match(screen, "#BiosensorLastCh2Label \"(-[\\d,]+)\"").Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            // The bottom of the auto-scaled y range must not lie above the last plotted value.
            Assert.True(bottom <= last, $"view from {bottom}, value {last}");
            host.Run("tap BiosensorTemperatureCheckBox");
            // Ticking the temperature box adds a second plottable to the channel 1 plot.
            Until(host, () => Line(host, "BiosensorCh1PlotView").Contains(" 2 plottables"));

            // A tap at pixel (400, 150) must fill the status line with the time, TEER and
            // temperature of a sample.
            host.Run("tap BiosensorCh1PlotView 400 150");
            Assert.Matches("#StatusLabel \"Time: 00:00:0\\d  \\|  TEER: (0,99|1,00)\\d\\d\\|Z\\|/\\|Z₀\\|  \\|  Temp: 37,\\d °C\"", host.Run("screen"));
        }
    }
}
