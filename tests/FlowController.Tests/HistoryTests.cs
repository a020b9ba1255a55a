/*
 * End-to-end tests that record samples on simulated devices, then recover the logged history over
 * the device Wi-Fi and check how the recovered values land in the plot series. Each test drives a
 * headless host through text commands and connects through HostSteps.Connect. It polls with Until
 * and reads the page's static per-tab variables on the UI thread through host.OnUi. Recover runs
 * the blocking tap on a worker thread, so the test thread can watch for the DOWNLOADING... label
 * while the tap is still running.
 */
using System.Globalization;
using MauiHost;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Plugin.BLE.Simulation;
using Xunit;
using static FlowController.Tests.HostSteps;

namespace FlowController.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Returns the first semicolon-separated field that starts with key, parsed as an
        /// invariant-culture double; for a line holding ";F12.5;" and key "F" it yields 12.5.
        /// Because only a prefix is matched, field order decides which field is read, and First
        /// throws if no field matches.
        /// </summary>
        static double Value(string line, string key) =>
            double.Parse(line.Split(';').First(p => p.StartsWith(key)).Substring(key.Length), CultureInfo.InvariantCulture);

        /// <summary>
        /// Depth-first search for a Button whose text equals text; &amp;&amp; binds tighter than
        /// ||, so a matching button ends the search at that node and otherwise every child is
        /// searched.
        /// </summary>
        static bool Shows(IVisualTreeElement e, string text) =>
            e is Button b && b.Text == text || e.GetVisualChildren().Any(c => Shows(c, text));

        // Taps the button on another thread and watches the page during the download (the tap returns once it is done).
        static (bool downloading, string after) Recover(Host host, string button)
        {
            var tap = Task.Run(() => host.Run("tap " + button));
            bool seen = false;
            // Polls every 50 ms until the label is seen or the tap finishes; if the download
            // starts and ends between two polls, seen stays false and the caller's assertion
            // fails.
            while (!tap.IsCompleted && !seen)
            {
                seen = host.OnUi(() => Shows(host.Page, "DOWNLOADING..."));
                Thread.Sleep(50);
            }
            // tap.Result waits for the worker and surfaces its exception if it faulted; an empty
            // string means the tap printed nothing, such as an alert.
            Assert.Equal("", tap.Result);
            return (seen, host.Run("screen"));
        }

        [Fact]
        public void FlowControllerLoggedSamplesRecoveredReplaceThePlotData()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            var device = DeviceSimulator.Find("FlowController_01");
            host.Run("tap REGULATION OFF");
            host.Run("tap START");
            host.Run("tap SAVE DATA");
            Until(host, () => device.History.Count >= 4);
            // The history is read only after the status reports ;D0;, so the later comparison uses
            // the entries logged up to that point.
            host.Run("tap SaveDataButton");
            Until(host, () => device.Status.Contains(";D0;"));
            var history = device.History;
            host.Run("tap PLOT");
            // Waits until the plot holds more than two points beyond the history count, so
            // recovery must replace the live points rather than append to them for the length
            // check below to pass.
            Until(host, () => host.OnUi(() => MainPage.flowcontrollerVariables[0].FlowData.Count) > history.Count + 2);

            // Makes the device's Wi-Fi reachable for the host; without it recovery fails with an
            // alert, as the last test shows.
            host.Run("wifi FlowController_01");
            var (downloading, after) = Recover(host, "RECOVER DATA");
            Assert.True(downloading, "the button never read DOWNLOADING...");
            Assert.Contains("#RecoverDataButton \"RECOVER DATA\"", after);

            var (flow, volts, t0) = host.OnUi(() =>
            {
                var v = MainPage.flowcontrollerVariables[0];
                return (v.FlowData.Select(p => p.Value).ToArray(), v.VoltageData.Select(p => p.Value).ToArray(), v.FlowData[0].Time - v._t0);
            });
            // The first history.Count plotted flow and voltage values must equal the F and V
            // fields of each logged line, in order.
            Assert.Equal(history.Select(l => Value(l, "F")), flow.Take(history.Count));
            Assert.Equal(history.Select(l => Value(l, "V")), volts.Take(history.Count));
            // Up to two live points may follow the recovered ones; more would mean live points
            // from before recovery were kept.
            Assert.True(flow.Length <= history.Count + 2, $"{flow.Length} points for {history.Count} recovered");
            // The first point lies at _t0 to three decimal places, so the recovered series
            // restarts the time origin at its first sample.
            Assert.Equal(0, t0.TotalSeconds, 3);
            Assert.Contains("#FlowPlotView 800x300, 1 plottables, x 0..", after);
        }

        [Fact]
        public void BiosensorRecoveredSamplesLandInTheChannelAndTemperatureSeries()
        {
            using var host = new Host();
            Connect(host, 1, "Biosensor_01");
            var device = DeviceSimulator.Find("Biosensor_01");
            host.Run("pick BiosensorChannel1Picker TEER");
            host.Run("enter BiosensorCh1TeerIntervalHoursEntry 0");
            host.Run("pick BiosensorChannel2Picker pH");
            host.Run("enter BiosensorCh2PhIntervalHoursEntry 0");
            host.Run("tap SAVE DATA");
            // Saving is switched on and confirmed by ;D1; in the status before START, so samples
            // taken while running are logged.
            Until(host, () => device.Status.Contains(";D1;"));
            host.Run("tap START");
            Until(host, () => device.History.Count >= 6);
            host.Run("tap STOP");
            var history = device.History;
            host.Run("tap PLOT");

            host.Run("wifi Biosensor_01");
            // Recovery is triggered from channel 2's button, yet the checks cover channel 1,
            // channel 2 and temperature, so one recovery fills all three series.
            var (downloading, after) = Recover(host, "BiosensorCh2RecoverDataButton");
            Assert.True(downloading, "the button never read DOWNLOADING...");
            Assert.Contains("#BiosensorCh2RecoverDataButton \"RECOVER DATA\"", after);

            var (ch1, ch2, temp) = host.OnUi(() =>
            {
                var v = MainPage.biosensorVariables[0];
                return (v.Channel1PlotData.Select(p => p.Value).ToArray(), v.Channel2PlotData.Select(p => p.Value).ToArray(), v.TemperaturePlotData.Select(p => p.Value).ToArray());
            });
            // Whole arrays are compared, so each series must hold exactly the matching lines'
            // values with no extra points: ZN of TEER/CH1 lines, E of PH/CH2 lines, and the last
            // field of every line for temperature.
            Assert.Equal(history.Where(l => l.Contains(";TEER;CH1;")).Select(l => Value(l, "ZN")), ch1);
            Assert.Equal(history.Where(l => l.Contains(";PH;CH2;")).Select(l => Value(l, "E")), ch2);
            Assert.Equal(history.Select(l => double.Parse(l.Split(';').Last(), CultureInfo.InvariantCulture)), temp);
        }

        [Fact]
        public void RecoverWithoutTheDeviceWifiFailsAndAnEmptyHistoryKeepsThePlot()
        {
            using var host = new Host();
            Connect(host, 1, "FlowController_01");
            host.Run("tap START");
            host.Run("tap PLOT");
            // SAVE DATA is never tapped here, so once the wifi command is given the device history
            // is empty; before that, the tap yields a Connection Failed alert naming the device.
            Assert.Contains("alert: \"Connection Failed\" \"Could not connect to FlowController_01 Wi-Fi", host.Run("tap RECOVER DATA"));
            host.Run("answer OK");
            Assert.Contains("#RecoverDataButton \"RECOVER DATA\"", host.Run("screen"));

            Until(host, () => host.OnUi(() => MainPage.flowcontrollerVariables[0].FlowData.Count) >= 2);
            host.Run("wifi FlowController_01");
            int before = host.OnUi(() => MainPage.flowcontrollerVariables[0].FlowData.Count);
            Assert.Equal("", host.Run("tap RECOVER DATA"));
            // The count may grow by one live sample during the tap but must not drop, and the
            // first point must not lie before _t0.
            Assert.InRange(host.OnUi(() => MainPage.flowcontrollerVariables[0].FlowData.Count), before, before + 1);
            Assert.True(host.OnUi(() => MainPage.flowcontrollerVariables[0].FlowData[0].Time >= MainPage.flowcontrollerVariables[0]._t0), "the kept samples left the plot");
        }
    }
}
