using System.Diagnostics;
using System.Text.RegularExpressions;
using MauiHost;
using Microsoft.Maui.Headless;
using Plugin.BLE.Simulation;
using Xunit;

namespace FlowController.Tests
{
    /// <summary>
    /// Shared steps for driving the headless host. Any output containing "error" fails the test.
    /// </summary>
    internal static class HostSteps
    {
        // Scans in tab `tab` and taps the listed device `name`; unless that opened an alert, waits until the tab shows it
        // connected and has taken its first status, which overwrites sliders and entries (biosensors take none).
        // Returns what the tap printed.
        internal static string Connect(Host host, int tab, string name)
        {
            host.Run("tap " + tab);
            host.Run("tap SCAN DEVICES");
            Match row = null;
            // row is set inside the lambda. The scan is retried until the device is listed.
            Until(host, () => (row = Regex.Match(host.Run("screen"), $@"\[(\d+)\] ""{name}""")).Success);
            var output = host.Run("item foundBLEDevicesListView " + row.Groups[1].Value);
            if (!output.Contains("alert: "))
            {
                // A connect that opens no alert must print nothing.
                Assert.Equal("", output);
                // Index tab - 1, since tabs are 1-based. Device type 1 is exempt from waiting for
                // the first communication.
                Until(host, () => host.OnUi(() => MainPage.bluetooth[tab - 1] is var b && b.bluetoothConnected && (b.deviceType == 1 || !b.firstCommunication))
                    && host.Run("screen").Contains($"\"{name} connected\""));
            }
            return output;
        }

        // The system back button on a dialog: it closes, and nothing the app started is left waiting for it.
        internal static void Back(Host host)
        {
            Run(host, "back");
            Assert.Equal(0, host.OnUi(() => UiThread.Current.UserOperations));
        }

        internal static void Until(Host host, Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each 0.2 s wait, so one that already holds returns
            // at once. The timeout is wall-clock time.
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                host.Run("wait 0.2");
            }
        }

        internal static void Run(Host host, params string[] commands)
        {
            foreach (var command in commands)
            {
                // The check is case-sensitive, so only a lowercase "error" fails.
                Assert.DoesNotContain("error", host.Run(command));
            }
        }

        /// <summary>
        /// A snapshot of the frames so far, which later frames don't change.
        /// </summary>
        internal static string[] Frames(string name) => DeviceSimulator.Find(name).ReceivedFrames.ToArray();
    }
}
