/*
 * Scans for BLE devices for the current tab and connects to one picked from the list. It also
 * turns rocker step strings into display text and renumbers rocker step labels. A scan disconnects
 * the tab's device, checks permissions, fills the tab's foundDevices from the adapter, and always
 * restores the scan UI at the end. _isScanning blocks both a second scan and tab switching;
 * _isConnecting blocks list taps during a connection.
 */
using System.Text.RegularExpressions;
using Plugin.BLE.Abstractions.Contracts;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Returns "" for any unknown prefix or malformed value, so the caller gets an empty label
        /// rather than an exception.
        /// </summary>
        private string ConvertRockerDeviceFormatToDisplay(string deviceStep)
        {
            if (deviceStep.StartsWith("MOVE:"))
            {
                var match = Regex.Match(deviceStep, @"MOVE:(-?\d+)");
                if (match.Success)
                {
                    // Example: "MOVE:-30" becomes "Move to Angle -30°".
                    return $"Move to Angle {match.Groups[1].Value}°";
                }
            }
            else if (deviceStep.StartsWith("WAIT_TIME:"))
            {
                // Removes the 10-character "WAIT_TIME:" prefix. The number is parsed with
                // invariant culture, so a "." decimal point works on any phone locale.
                var str = deviceStep.Substring(10);
                if (double.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var timeSeconds))
                {
                    // Fractions are truncated: 3725.9 seconds gives 1 h, 2 min and 5 s.
                    int totalSeconds = (int)timeSeconds;
                    int hours = totalSeconds / 3600;
                    int minutes = (totalSeconds % 3600) / 60;
                    int seconds = totalSeconds % 60;
                    return $"Wait {hours}h {minutes}min {seconds}s";
                }
            }
            else if (deviceStep.StartsWith("RPM:"))
            {
                var match = Regex.Match(deviceStep, @"RPM:(\d+)");
                if (match.Success)
                {
                    return $"Speed {match.Groups[1].Value} RPM";
                }
            }
            else if (deviceStep.StartsWith("LOOP:"))
            {
                // Example: "LOOP:3:5" splits into "3" and "5", giving "Loop from Step 3, 5 times".
                // The first digit run of each part is used, so letters around the numbers are
                // ignored.
                var parts = deviceStep.Substring(5).Split(':');
                if (parts.Length >= 2)
                {
                    string stepPart = Regex.Match(parts[0], @"\d+").Value;
                    string repPart = Regex.Match(parts[1], @"\d+").Value;
                    if (!string.IsNullOrEmpty(stepPart) && !string.IsNullOrEmpty(repPart))
                    {
                        return $"Loop from Step {stepPart}, {repPart} times";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Rewrites each step label as "Step n: content" using its current list position, and
        /// clears its progress text.
        /// </summary>
        private void RenumberRockerSequenceSteps(rockerDataVariables v)
        {
            for (int i = 0; i < v.SequenceSteps.Count; i++)
            {
                string baseText = v.SequenceSteps[i].BaseText;

                // Removes a two-character leading prefix, either the "► " marker or two spaces.
                if (baseText.StartsWith("► "))
                {
                    baseText = baseText.Substring(2);
                }
                else if (baseText.StartsWith("  "))
                {
                    baseText = baseText.Substring(2);
                }

                int parenIndex = baseText.IndexOf(" (");
                // Drops anything from " (" onward, such as an appended status. For example, at
                // index 1, "► Step 4: Wait 0h 1min 0s (45%)" becomes "Step 2: Wait 0h 1min 0s".
                if (parenIndex > 0)
                {
                    baseText = baseText.Substring(0, parenIndex);
                }

                int colonIndex = baseText.IndexOf(": ");
                // Labels without ": " are not written back, so they keep any marker or suffix.
                if (colonIndex >= 0)
                {
                    string stepContent = baseText.Substring(colonIndex + 2).Trim();
                    v.SequenceSteps[i].BaseText = $"Step {i + 1}: {stepContent}";
                    v.SequenceSteps[i].Progress = "";
                }
            }
        }

        private async void OnScanDevices_Clicked(object sender, EventArgs e)
        {
            // _isScanning is also checked by OnDeviceTabTapped, so tabs cannot change mid-scan.
            if (_isScanning) return;
            _isScanning = true;

            ScanDevicesButton.IsEnabled = false;
            ScanDevicesButton.Text = "SCANNING...";
            labelBLEDeviceConected.IsVisible = false;

            HideAllMainPanels();
            TitleLabel.Text = "DEVICE CONTROLLER";

            if (bluetooth[currentDevice].bluetoothConnected)
            {
                // Any connection the current tab already has is dropped before the scan.
                await DisconnectCurrentDeviceAsync();
            }

            // Both early exits go through ResetScanUiState, so the button is re-enabled.
            if (!await EnsurePermissionsAsync()) { ResetScanUiState(); return; }
            if (!CanScan()) { ResetScanUiState(); return; }

            bluetooth[currentDevice].foundDevices.Clear();
            UpdateFoundDevicesList();
            foundBLEDevicesListView.IsVisible = true;

            try
            {
                if (_bluetoothAdapter.IsScanning)
                {
                    await _bluetoothAdapter.StopScanningForDevicesAsync();
                }

                _bluetoothAdapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.LowLatency;
                // The adapter timeout is 10 s. A 12 s delay races the scan task as a backstop: if
                // the delay wins and the adapter still reports scanning, scanning is stopped.
                _bluetoothAdapter.ScanTimeout = 10000;

                var scanTask = _bluetoothAdapter.StartScanningForDevicesAsync();

                var safetyStop = Task.Delay(12000);
                if (await Task.WhenAny(scanTask, safetyStop) == safetyStop && _bluetoothAdapter.IsScanning)
                {
                    await _bluetoothAdapter.StopScanningForDevicesAsync();
                }
                // Awaiting a faulted task rethrows its exception into the catch below, so the
                // failure is shown in an alert.
                if (scanTask.IsFaulted) await scanTask;

                // Relevant devices the adapter already reports as connected are added as well,
                // skipping any whose Id is already listed.
                foreach (var device in _bluetoothAdapter.ConnectedDevices)
                {
                    if (IsRelevantDevice(device) && !bluetooth[currentDevice].foundDevices.Any(d => d.Id == device.Id))
                    {
                        bluetooth[currentDevice].foundDevices.Add(device);
                    }
                }

                UpdateFoundDevicesList();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Failed to scan: {ex.Message}", "OK");
            }
            finally { ResetScanUiState(); }
        }

        /// <summary>
        /// Taps during a connection attempt are ignored, and the selection is cleared either way.
        /// </summary>
        private async void FoundBluetoothDevicesListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (_isConnecting) { ((ListView)sender).SelectedItem = null; return; }
            if (e.Item is IDevice selectedDevice)
            {
                // The list is emptied before connecting, so the same entry cannot be tapped again.
                foundBLEDevicesListView.ItemsSource = null;
                await ConnectToDeviceAsync(selectedDevice);
            }
            ((ListView)sender).SelectedItem = null;
        }

        private async void FoundBluetoothDevicesListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (_isConnecting) { ((ListView)sender).SelectedItem = null; return; }
            if (e.SelectedItem is IDevice selectedDevice)
            {
                await ConnectToDeviceAsync(selectedDevice);
            }
            ((ListView)sender).SelectedItem = null;
        }
    }
}
