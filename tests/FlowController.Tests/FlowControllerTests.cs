/*
 * Tests the flow controller tab against simulated FlowController_01 and FlowController_02 devices
 * through the headless host. Controls are checked end to end: the N frame a control sends, the
 * device status echoing it, and the screen showing the values taken from that status. The screen
 * updates only as status frames arrive, so checks read it through WaitFor. Plot tests parse the
 * MauiPlot line "WxH, n plottables, x a..b, y c..d" to follow auto-scaling and zoom, and compare
 * one tapped sample with the app's flow data on the UI thread.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FlowController;
using MauiHost;
using Plugin.BLE.Simulation;
using SkiaSharp;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class FlowControllerTests
    {
        /// <summary>
        /// Parses the quoted number after "#name" with the invariant culture. If the control or a
        /// number is missing, the empty group makes double.Parse throw.
        /// </summary>
        static double Number(string screen, string name) =>
            double.Parse(Regex.Match(screen, $"#{name} \"([-0-9.]+)\"").Groups[1].Value, CultureInfo.InvariantCulture);

        // Runs `wait 0.5` until the screen satisfies `done` (at most 10 s); returns the last screen.
        static string WaitFor(Host host, Func<string, bool> done)
        {
            var screen = host.Run("screen");
            // If done never holds, the loop simply ends and the caller's assertions fail on that
            // screen.
            for (int i = 0; i < 20 && !done(screen); i++)
            {
                host.Run("wait 0.5");
                screen = host.Run("screen");
            }
            return screen;
        }

        [Fact]
        public void StatusFramesReachFlowVoltageButtonsAndBattery()
        {
            using var host = new Host();
            // Leaves FlowController_01 running at 30 V with purge on, then gives FlowController_02
            // a different voltage, 45. That way tab 2 could only show 30 if the value came from
            // the first device.
            Connect(host, 1, "FlowController_01");
            host.Run("tap START");
            host.Run("enter VoltageEntry 30");
            host.Run("tap PURGE");
            host.Run("tap DISCONNECT");
            Connect(host, 1, "FlowController_02");
            host.Run("wait 1");
            host.Run("enter VoltageEntry 45");

            // Tab 2 has never been told anything: what it shows comes from FlowController_01's status frames.
            Connect(host, 2, "FlowController_01");
            var screen = WaitFor(host, s => Regex.IsMatch(s, "#FlowBox \"(59|60)[.\"]"));
            var status = DeviceSimulator.Find("FlowController_01").Status;
            // The status keeps what was set before the disconnect: voltage 30, and P1 ... H1 still
            // set.
            Assert.Matches(@"^V30;.*P1;A0;S100;D0;H1;.*R0;$", status);
            Assert.InRange(Number(screen, "FlowBox"), 59, 61);
            Assert.Contains("#VoltageEntry \"30\"\n", screen);
            Assert.Contains("#StartButton \"STOP\"", screen);
            Assert.Contains("#RegulationButton \"REGULATION OFF\"", screen);
            Assert.Contains("#PurgeButton \"PURGING\"", screen);
            Assert.Contains("#SaveDataButton \"SAVE DATA\"", screen);
            int battery = int.Parse(Regex.Match(status, @"B(\d+);").Groups[1].Value);
            // The battery label may be up to one percent above the status value.
            Assert.InRange(int.Parse(Regex.Match(screen, @"#BatteryLabel ""(\d+)%""").Groups[1].Value), battery, battery + 1);
        }

        [Fact]
        public void ControlsSendNFramesThatComeBackInTheStatus()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            var device = DeviceSimulator.Find("FlowController_01");
            host.Run("tap START");
            host.Run("tap REGULATION OFF");
            host.Run("enter FlowSPEntry 120");
            // Typing setpoint 120 with regulation on must bring the measured flow within 1 of 120.
            var screen = WaitFor(host, s => Math.Abs(Number(s, "FlowBox") - 120) < 1);
            Assert.Matches(@"^N;1;1;120;[\d.]+;0;0;\d{8}_\d{6};$", device.ReceivedFrames.Last());
            Assert.Contains("P1;A1;S120;", device.Status);
            Assert.InRange(Number(screen, "FlowBox"), 119, 121);
            // With regulation on, the voltage is shown from the device and cannot be typed in.
            Assert.Contains("#VoltageEntry \"60\" read-only", screen);

            // Without regulation the voltage is typed in, and capped at 150.
            host.Run("tap REGULATION ON");
            WaitFor(host, s => !Regex.IsMatch(s, "#VoltageEntry \"[^\"]*\" read-only"));
            // Typing 200 raises no error; the frame sent below carries 150 instead.
            Assert.DoesNotContain("error", host.Run("enter VoltageEntry 200"));
            host.Run("tap PURGE");
            host.Run("tap SAVE DATA");
            Assert.Matches(@"^N;1;0;120;150;1;1;", device.ReceivedFrames.Last());
            // Flow above 299 shows that purging at 150 V has taken effect.
            screen = WaitFor(host, s => Number(s, "FlowBox") > 299);
            Assert.Contains("V150;", device.Status);
            Assert.Contains("P1;A0;S120;D1;H1;", device.Status);
            Assert.Contains("#VoltageEntry \"150\"", screen);
            Assert.Contains("#PurgeButton \"PURGING\"", screen);
            Assert.Contains("#SaveDataButton \"SAVING...\"", screen);
            // The save LED turns green, with #00FF00 as its background, once the device reports
            // D1.
            Assert.Contains("#SaveDataIndicatorLED bg=#00FF00", screen);
        }

        [Fact]
        public void SaveDataWithoutSdCardGivesTheSdCardErrorAlert()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_02");
            host.Run("wait 1.5");
            // Frames are counted after 1.5 s, once the sending after connection has settled, so
            // the count can only change if the tap sends something.
            int sent = DeviceSimulator.Find("FlowController_02").ReceivedFrames.Count;

            var output = host.Run("tap SAVE DATA");
            Assert.Contains("alert: \"SD Card Error\"", output);
            host.Run("answer OK");
            Assert.Equal(sent, DeviceSimulator.Find("FlowController_02").ReceivedFrames.Count);
            Assert.Contains("#SaveDataButton \"SAVE DATA\"", host.Run("screen"));
        }

        [Fact]
        public void RightDragZoomsTheFlowPlotTheZoomHoldsAndAutoShowsTheWholeTraceAgain()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            host.Run("tap START");
            host.Run("tap PLOT");
            // Waits until the x range reads 0..5 to 0..9 and keeps its upper end, for example 5.3.
            var before = Regex.Match(WaitFor(host, s => Regex.IsMatch(s, @"#FlowPlotView [^\n]* x 0\.\.[5-9]\.")), @"#FlowPlotView [^\n]* x 0\.\.([\d.]+),");
            Run(host, "drag FlowPlotView 250 60 550 240");
            // Keeps the zoomed x and y ranges as text so they can be compared exactly later.
            var zoomed = Regex.Match(host.Run("screen"), @"#FlowPlotView [^\n]*?(x [\d.]+\.\.[\d.]+, y [\d.]+\.\.[\d.]+)").Groups[1].Value;
            Assert.DoesNotMatch(@"^x 0\.\.", zoomed);
            host.Run("wait 2");
            // Two seconds of new samples must not move the zoomed view.
            Assert.Contains("#FlowPlotView 800x300, 1 plottables, " + zoomed, host.Run("screen"));

            host.Run("tap ResetFlowZoomButton");
            var whole = Regex.Match(host.Run("screen"), @"#FlowPlotView [^\n]* x 0\.\.([\d.]+),");
            Assert.True(whole.Success);
            // At least 2 s have passed, so the reset range must end at least 2 further on, for
            // example 7.3 or more after 5.3.
            Assert.True(double.Parse(whole.Groups[1].Value, CultureInfo.InvariantCulture) >= double.Parse(before.Groups[1].Value, CultureInfo.InvariantCulture) + 2);
        }

        [Fact]
        public void PlotShowsFlowAndVoltageTapShowsTheNearestSampleAndScreenshotSavesAPng()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            host.Run("tap START");
            host.Run("tap REGULATION OFF");
            host.Run("tap PLOT");
            var screen = WaitFor(host, s => Regex.IsMatch(s, @"x 0\.\.([6-9]|\d\d)"));
            // The flow axis is auto-scaled from 0 to a value between 110 and 199, above the 100
            // setpoint.
            Assert.Matches(@"MauiPlot #FlowPlotView 800x300, 1 plottables, x 0\.\.[\d.]+, y 0\.\.1[1-9]\d", screen);
            Assert.Matches(@"MauiPlot #VoltagePlotView 800x300, 1 plottables, x 0\.\.[\d.]+, y 0\.\.", screen);
            Assert.Matches(@"#flowPointsLabel ""Points: ([4-9]|\d\d)""", screen);

            // Near the right edge the flow has settled at the default setpoint, 100.
            host.Run("tap FlowPlotView 700 150");
            var label = Regex.Match(host.Run("screen"), @"#FlowValueLabel ""00:00:(\d\d) \| ([\d.]+) μl/min""");
            Assert.True(label.Success);
            double value = double.Parse(label.Groups[2].Value, CultureInfo.InvariantCulture);
            Assert.InRange(value, 99, 101);
            var v = MainPage.flowcontrollerVariables[0];
            // The shown value must match a stored sample to within 0.006 and in whole seconds
            // since _t0, so the label shows a real sample and not an interpolated one.
            Assert.True(host.OnUi(() => v.FlowData.Any(d => Math.Abs(d.Value - value) < 0.006
                && (int)(d.Time - v._t0).TotalSeconds == int.Parse(label.Groups[1].Value))));

            var saved = Regex.Match(host.Run("tap SCREENSHOT FLOW"), @"alert: ""Success"" ""Screenshot saved to:\\n(.+\.png)""");
            Assert.True(saved.Success);
            host.Run("answer OK");
            var path = saved.Groups[1].Value;
            try
            {
                using var image = SKBitmap.Decode(path);
                // The saved PNG is 1920x1080 whatever the 800x300 view size is.
                Assert.Equal((1920, 1080), (image.Width, image.Height));
                var trace = new SKColor(0x1A, 0x64, 0x2C);
                // More than 2000 pixels in the flow trace colour show that the trace was drawn
                // into the file.
                Assert.True(image.Pixels.Count(p => p == trace) > 2000);
            }
            finally
            {
                // The file is deleted even when an assertion above fails.
                File.Delete(path);
            }
        }
    }
}
