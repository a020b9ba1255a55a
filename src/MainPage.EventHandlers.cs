using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using ScottPlot;
using System.Text.Json;
#if WINDOWS
using Microsoft.UI.Xaml.Media.Imaging;
#endif

namespace FlowController
{
    public partial class MainPage : ContentPage
    {

        // Sequence Transfer methods
        private async void OnImportSequence_Clicked(object sender, EventArgs e)
        {

            var variables = flowcontrollerVariables[currentDevice];

            // Find devices that have sequences
            var devicesWithSequences = new List<int>();
            for (int i = 0; i < numberOfDevices; i++)
            {
                if (i != currentDevice && flowcontrollerVariables[i].SequenceSteps.Count > 0)
                {
                    devicesWithSequences.Add(i);
                }
            }

            if (devicesWithSequences.Count == 0)
            {
                await DisplayAlert("No Sequences", "No other flowcontroller devices have sequences to import", "OK");
                return;
            }

            // Show device selection dialog
            var deviceOptions = devicesWithSequences.Select(i => $"Device {i + 1} ({flowcontrollerVariables[i].SequenceSteps.Count} steps)").ToArray();
            var selection = await DisplayActionSheet("Import Sequence From:", "Cancel", null, deviceOptions);

            if (selection == null || selection == "Cancel") return;

            // Extract device index from selection
            int selectedDeviceIndex = -1;
            for (int i = 0; i < deviceOptions.Length; i++)
            {
                if (deviceOptions[i] == selection)
                {
                    selectedDeviceIndex = devicesWithSequences[i];
                    break;
                }
            }

            if (selectedDeviceIndex < 0) return;

            // Check if current device already has steps
            if (variables.SequenceSteps.Count > 0)
            {
                bool replace = await DisplayAlert("Replace Sequence?",
                    $"Current device has {variables.SequenceSteps.Count} steps. Replace with {flowcontrollerVariables[selectedDeviceIndex].SequenceSteps.Count} steps from Device {selectedDeviceIndex + 1}?",
                    "Replace", "Cancel");

                if (!replace) return;
                variables.SequenceSteps.Clear();
            }

            // Copy steps from selected device
            var sourceSteps = flowcontrollerVariables[selectedDeviceIndex].SequenceSteps;
            foreach (var sourceStep in sourceSteps)
            {
                string baseText = sourceStep.BaseText;

                // Remove the marker prefix
                if (baseText.StartsWith("► ") || baseText.StartsWith("  "))
                {
                    baseText = baseText.Substring(2);
                }

                // Extract just the command part: everything before " (" if it exists
                int parenIndex = baseText.IndexOf(" (");
                if (parenIndex > 0)
                {
                    baseText = baseText.Substring(0, parenIndex);
                }

                var newStep = new SequenceStepItem
                {
                    BaseText = baseText,
                    Progress = ""
                };
                variables.SequenceSteps.Add(newStep);
            }
            RenumberSequenceSteps(variables);

            // Clear selection (no step selected initially)
            _selectedSequenceStepIndex = -1;
            SequenceStepsCollection.SelectedItem = null;

            await DisplayAlert("Success", $"Imported {variables.SequenceSteps.Count} steps from Device {selectedDeviceIndex + 1}", "OK");
        }
        private async void OnStartAllSequences_Clicked(object sender, EventArgs e)
        {
            var deviceCandidates = new List<int>();
            for (int i = 0; i < numberOfDevices; i++)
            {
                var ble = bluetooth[i];
                if (!ble.bluetoothConnected)
                    continue;

                if (ble.deviceType == 0 &&
                    !flowcontrollerVariables[i]._isSequenceRunning &&
                    flowcontrollerVariables[i].SequenceSteps.Count > 0)
                {
                    deviceCandidates.Add(i);
                    continue;
                }

                if (ble.deviceType == 2 &&
                    !rockerVariables[i]._isSequenceRunning &&
                    rockerVariables[i].SequenceSteps.Count > 0)
                {
                    deviceCandidates.Add(i);
                }
            }

            if (deviceCandidates.Count == 0)
            {
                await DisplayAlert("No Sequences", "No connected devices with sequences ready to start", "OK");
                return;
            }

            // Show selection dialog with device checkboxes/numbers
            var selectedDevices = await ShowStartAllSequencesDialog(deviceCandidates);

            if (selectedDevices == null || selectedDevices.Count == 0)
                return;

            // Start sequences for selected devices only
            int startedCount = 0;
            var failedDevices = new List<int>();
            foreach (int i in selectedDevices)
            {
                var ble = bluetooth[i];
                try
                {
                    if (ble.deviceType == 0)
                    {
                        var flowVariables = flowcontrollerVariables[i];
                        await SendSequenceToDevice(flowVariables, ble);
                        await Task.Delay(300);

                        if (ble._fcCharacteristic != null && ble._fcCharacteristic.CanWrite)
                        {
                            byte[] sequenceCmd = System.Text.Encoding.UTF8.GetBytes("R1;");
                            await ble._fcCharacteristic.WriteAsync(sequenceCmd);
                        }

                        startedCount++;
                        continue;
                    }

                    if (ble.deviceType == 2)
                    {
                        var rockerVars = rockerVariables[i];
                        await SendRockerSequenceToDevice(rockerVars, ble);
                        await Task.Delay(300);

                        if (ble._rcCharacteristic != null && ble._rcCharacteristic.CanWrite)
                        {
                            byte[] startCmd = System.Text.Encoding.UTF8.GetBytes("R1;");
                            await ble._rcCharacteristic.WriteAsync(startCmd);
                        }

                        startedCount++;
                    }
                }
                catch (Exception)
                {
                    failedDevices.Add(i);
                }
            }

            var deviceList = string.Join(", ", selectedDevices.Except(failedDevices).Select(i => $"Device {i + 1}"));
            var failedList = failedDevices.Count > 0 ? "\nFailed on: " + string.Join(", ", failedDevices.Select(i => $"Device {i + 1}")) : "";
            await DisplayAlert("Success", $"Started {startedCount} sequence{(startedCount > 1 ? "s" : "")} on:\n{deviceList}{failedList}", "OK");
        }
        private async void OnSaveSequenceToDevice_Clicked(object sender, EventArgs e)
        {
            if (flowcontrollerVariables[currentDevice].SequenceSteps.Count == 0)
            {
                await DisplayAlert("Error", "No steps to save", "OK");
                return;
            }

            // Find devices that have steps (sequences)
            var devicesWithSteps = new List<int>();
            for (int i = 0; i < numberOfDevices; i++)
            {
                bool isFlowController = bluetooth[i].deviceType == 0 && flowcontrollerVariables[i].SequenceSteps.Count > 0;
                bool isRockerPivot = bluetooth[i].deviceType == 2 && rockerVariables[i].SequenceSteps.Count > 0;

                if (bluetooth[i].bluetoothConnected && (isFlowController || isRockerPivot))
                {
                    devicesWithSteps.Add(i);
                }
            }

            if (devicesWithSteps.Count == 0)
            {
                await DisplayAlert("No Devices", "No devices connected to save sequence", "OK");
                return;
            }

            // Show multi-select dialog
            var selectedDevices = await ShowDeviceSelectionDialog(devicesWithSteps, currentDevice);

            if (selectedDevices == null || selectedDevices.Count == 0)
                return;

            // Save sequence to all selected devices
            int savedCount = 0;
            var failedDevices = new List<int>();
            foreach (int deviceIdx in selectedDevices)
            {
                try
                {
                    if (bluetooth[deviceIdx].deviceType == 0)
                    {
                        await SendSequenceToDevice(flowcontrollerVariables[deviceIdx], bluetooth[deviceIdx]);
                    }
                    else if (bluetooth[deviceIdx].deviceType == 2)
                    {
                        await SendRockerSequenceToDevice(rockerVariables[deviceIdx], bluetooth[deviceIdx]);
                    }

                    savedCount++;
                }
                catch (Exception)
                {
                    failedDevices.Add(deviceIdx);
                }
            }

            var deviceList = string.Join(", ", selectedDevices.Except(failedDevices).Select(i => $"Device {i + 1}"));
            var failedList = failedDevices.Count > 0 ? "\nFailed on: " + string.Join(", ", failedDevices.Select(i => $"Device {i + 1}")) : "";
            await DisplayAlert("Success", $"Sequence saved to {savedCount} device(s):\n{deviceList}{failedList}", "OK");
        }
        /// <summary>
        /// Handles the BiosensorSdButton click for a biosensor device.
        /// Toggles v.sd = true / false for the currently displayed device
        /// and sends the `N` command to the device.
        /// </summary>
        private async void OnBiosensorToggleSdClicked(object sender, EventArgs e)
        {
            int i = currentDevice;
            var v = biosensorVariables[i];

            // Permanent SD error: refuse to enable when no SD card was detected
            if (!v.sd && v.sdError)
            {
                await DisplayAlert("SD Card Error",
                    "No SD card detected. Please insert an SD card and try again.", "OK");
                return;
            }

            v.sd = !v.sd;
            v.sdTogglePending = true;
            v.sdToggleRequestedAt = DateTime.Now;
            if (v.sd) v.sdErrorShown = false;
            UpdateBiosensorSaveDataButtonVisual(v.sd);
            UpdateLEDs();

            string cmd = $"N;{(v.sd ? 1 : 0)};{GetTimeNow()};";
            await SendBiosensorCommandImmediateAsync(cmd, bluetooth[i], v);
        }

        /// <summary>
        /// Single START/STOP button for biosensor devices. Stops the
        /// device when it is running, otherwise starts it once a mode
        /// is selected on either channel.
        /// </summary>
        private async void OnBiosensorStartStopClicked(object sender, EventArgs e)
        {
            int i = currentDevice;
            var v = biosensorVariables[i];
            if (!v.onOff)
            {
                if (string.IsNullOrWhiteSpace(v.channel1Mode) &&
                    string.IsNullOrWhiteSpace(v.channel2Mode))
                {
                    await DisplayAlert("No mode selected",
                        "Select the mode on CHANNEL 1 or CHANNEL 2.", "OK");
                    return;
                }

                // Make sure the UI state is live before we send
                ReadBiosensorUiToState(v);
                // Currently OFF → START.
                await StartBiosensorAsync(i, channel: 0);
            }
            else
            {
                await StopBiosensorAsync(i);
            }

            UpdateBiosensorStartButtons();
            UpdateLEDs();
        }

        private async void OnBiosensorStartStopAllClicked(object sender, EventArgs e)
        {
            var biosensorDevices = new List<int>();
            for (int i = 0; i < numberOfDevices; i++)
            {
                if (bluetooth[i].bluetoothConnected &&
                    bluetooth[i].deviceType == 1)
                {
                    biosensorDevices.Add(i);
                }
            }

            if (biosensorDevices.Count == 0)
            {
                await DisplayAlert("No Biosensor", "No biosensors are connected", "OK");
                return;
            }

            bool shouldStartAll = biosensorDevices.Any(i => !biosensorVariables[i].onOff);
            foreach (int idx in biosensorDevices)
            {
                if (shouldStartAll)
                    await StartBiosensorAsync(idx, 0);
                else
                    await StopBiosensorAsync(idx);
                await Task.Delay(120);
            }

            UpdateBiosensorStartButtons();
            UpdateLEDs();
        }

        private void OnBiosensorChannel1ModeChanged(object sender, EventArgs e)
        {
            if (_isInitializingBiosensorUi) return;
            if (currentDevice < 0 || currentDevice >= biosensorVariables.Length) return;
            var v = biosensorVariables[currentDevice];
            v.channel1Mode = BiosensorChannel1Picker.SelectedItem?.ToString() ?? "";
            v.channel1Command = BuildBiosensorChannelCommand(v, 1);
            UpdateBiosensorModePanels();
        }

        private void OnBiosensorChannel2ModeChanged(object sender, EventArgs e)
        {
            if (_isInitializingBiosensorUi) return;
            if (currentDevice < 0 || currentDevice >= biosensorVariables.Length) return;
            var v = biosensorVariables[currentDevice];
            v.channel2Mode = BiosensorChannel2Picker.SelectedItem?.ToString() ?? "";
            v.channel2Command = BuildBiosensorChannelCommand(v, 2);
            UpdateBiosensorModePanels();
        }

        private async void OnBiosensorStartChannel1Clicked(object sender, EventArgs e)
        {
            int i = currentDevice;
            var v = biosensorVariables[i];
            var ble = bluetooth[i];
            if (!ble.bluetoothConnected) return;

            if (!v.channel1On)
            {
                ReadBiosensorUiToState(v);
                v.channel1On = true;
                v.channel1StartPending = true;
                v.channel1StartRequestedAt = DateTime.Now;
                v.onOff = true;
                UpdateBiosensorStartButtons();
                UpdateLEDs();
                bool started = await StartBiosensorAsync(i, channel: 1);
                if (!started)
                {
                    v.channel1On = false;
                    v.channel1StartPending = false;
                    v.onOff = v.channel2On;
                    UpdateBiosensorStartButtons();
                    UpdateLEDs();
                }
            }
            else
            {
                await StopBiosensorChannelAsync(i, 1);
                UpdateBiosensorStartButtons();
                UpdateLEDs();
            }
        }

        private async void OnBiosensorStartChannel2Clicked(object sender, EventArgs e)
        {
            int i = currentDevice;
            var v = biosensorVariables[i];
            var ble = bluetooth[i];
            if (!ble.bluetoothConnected) return;

            if (!v.channel2On)
            {
                ReadBiosensorUiToState(v);
                v.channel2On = true;
                v.channel2StartPending = true;
                v.channel2StartRequestedAt = DateTime.Now;
                v.onOff = true;
                UpdateBiosensorStartButtons();
                UpdateLEDs();
                bool started = await StartBiosensorAsync(i, channel: 2);
                if (!started)
                {
                    v.channel2On = false;
                    v.channel2StartPending = false;
                    v.onOff = v.channel1On;
                    UpdateBiosensorStartButtons();
                    UpdateLEDs();
                }
            }
            else
            {
                await StopBiosensorChannelAsync(i, 2);
                UpdateBiosensorStartButtons();
                UpdateLEDs();
            }
        }

        private void OnBiosensorCalibrateClicked(object sender, EventArgs e)
        {
        }
        // ==================================================================
        //  CHANNEL PLOT TAP → show nearest value in the status bar
        // ==================================================================
        private void OnBiosensorCh1PlotClicked(object sender, TappedEventArgs e)
        {
            try
            {
                var v = biosensorVariables[currentDevice];
                if (v.Channel1PlotData.Count == 0) return;

                var pos = e.GetPosition((Microsoft.Maui.Controls.View)sender);
                if (!pos.HasValue) return;

                var ch1Copy = v.Channel1PlotData.ToArray();
                PlotDataPoint[] tempCopy;
                try { tempCopy = v.TemperaturePlotData.ToArray(); }
                catch { tempCopy = System.Array.Empty<PlotDataPoint>(); }
                var absoluteZeroTime = v._plotT0;
                if (ch1Copy.Length > 0 && tempCopy.Length > 0)
                    absoluteZeroTime = ch1Copy[0].Time < tempCopy[0].Time ? ch1Copy[0].Time : tempCopy[0].Time;
                else if (ch1Copy.Length > 0) absoluteZeroTime = ch1Copy[0].Time;
                else if (tempCopy.Length > 0) absoluteZeroTime = tempCopy[0].Time;

                var mousePixel = new ScottPlot.Pixel((float)pos.Value.X, (float)pos.Value.Y);
                var coords = BiosensorCh1PlotView.Plot.GetCoordinates(mousePixel);
                var nearest = ch1Copy
                    .Select(dp => new { dp, dist = Math.Abs((dp.Time - absoluteZeroTime).TotalSeconds - coords.X) })
                    .OrderBy(x => x.dist)
                    .FirstOrDefault();

                if (nearest != null)
                {
                    double elapsedSeconds = (nearest.dp.Time - absoluteZeroTime).TotalSeconds;
                    if (elapsedSeconds < 0) elapsedSeconds = 0;
                    TimeSpan t = TimeSpan.FromSeconds(elapsedSeconds);
                    string timeStr = $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";

                    string unit = (v.channel1Mode) switch
                    {
                        "TEER"    => "|Z|/|Z₀|",
                        "pH"      => "V",
                        "Glucose" => "µA",
                        "Lactate" => "µA",
                        _         => "",
                    };
                    string val  = nearest.dp.Value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    string tempStr = "";
                    if (_biosensorShowTemperature && tempCopy.Length > 0)
                    {
                        var nearestTemp = tempCopy
                            .Select(dp => new { dp, dist = Math.Abs((dp.Time - nearest.dp.Time).TotalSeconds) })
                            .OrderBy(x => x.dist)
                            .FirstOrDefault();
                        if (nearestTemp != null)
                        {
                            string tStr = nearestTemp.dp.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                            tempStr = "  |  Temp: " + tStr + " °C";
                        }
                    }
                    MainThread.BeginInvokeOnMainThread(() =>
                        StatusLabel.Text = $"Time: {timeStr}  |  {v.channel1Mode}: {val}{unit}{tempStr}");

                    if (!v._ch1AutoScale)
                    {
                        try
                        {
                            var limits = BiosensorCh1PlotView.Plot.Axes.GetLimits();
                            double halfX = (limits.Right - limits.Left) / 2;
                            double halfY = (limits.Top - limits.Bottom) / 2;
                            BiosensorCh1PlotView.Plot.Axes.SetLimits(
                                coords.X - halfX, coords.X + halfX,
                                coords.Y - halfY, coords.Y + halfY);
                            BiosensorCh1PlotView.Refresh();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
        }

        private void OnBiosensorCh2PlotClicked(object sender, TappedEventArgs e)
        {
            try
            {
                var v = biosensorVariables[currentDevice];
                if (v.Channel2PlotData.Count == 0) return;

                var pos = e.GetPosition((Microsoft.Maui.Controls.View)sender);
                if (!pos.HasValue) return;

                var ch2Copy = v.Channel2PlotData.ToArray();
                PlotDataPoint[] tempCopy;
                try { tempCopy = v.TemperaturePlotData.ToArray(); }
                catch { tempCopy = System.Array.Empty<PlotDataPoint>(); }
                var absoluteZeroTime = v._plotT0;
                if (ch2Copy.Length > 0 && tempCopy.Length > 0)
                    absoluteZeroTime = ch2Copy[0].Time < tempCopy[0].Time ? ch2Copy[0].Time : tempCopy[0].Time;
                else if (ch2Copy.Length > 0) absoluteZeroTime = ch2Copy[0].Time;
                else if (tempCopy.Length > 0) absoluteZeroTime = tempCopy[0].Time;

                var mousePixel = new ScottPlot.Pixel((float)pos.Value.X, (float)pos.Value.Y);
                var coords = BiosensorCh2PlotView.Plot.GetCoordinates(mousePixel);
                var nearest = ch2Copy
                    .Select(dp => new { dp, dist = Math.Abs((dp.Time - absoluteZeroTime).TotalSeconds - coords.X) })
                    .OrderBy(x => x.dist)
                    .FirstOrDefault();

                if (nearest != null)
                {
                    double elapsedSeconds = (nearest.dp.Time - absoluteZeroTime).TotalSeconds;
                    if (elapsedSeconds < 0) elapsedSeconds = 0;
                    TimeSpan t = TimeSpan.FromSeconds(elapsedSeconds);
                    string timeStr = $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";

                    string unit = (v.channel2Mode) switch
                    {
                        "TEER"    => "|Z|/|Z₀|",
                        "pH"      => "V",
                        "Glucose" => "µA",
                        "Lactate" => "µA",
                        _         => "",
                    };
                    string val  = nearest.dp.Value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    string tempStr = "";
                    if (_biosensorShowTemperature && tempCopy.Length > 0)
                    {
                        var nearestTemp = tempCopy
                            .Select(dp => new { dp, dist = Math.Abs((dp.Time - nearest.dp.Time).TotalSeconds) })
                            .OrderBy(x => x.dist)
                            .FirstOrDefault();
                        if (nearestTemp != null)
                        {
                            string tStr = nearestTemp.dp.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                            tempStr = "  |  Temp: " + tStr + " °C";
                        }
                    }
                    MainThread.BeginInvokeOnMainThread(() =>
                        StatusLabel.Text = $"Time: {timeStr}  |  {v.channel2Mode}: {val}{unit}{tempStr}");

                    if (!v._ch2AutoScale)
                    {
                        try
                        {
                            var limits = BiosensorCh2PlotView.Plot.Axes.GetLimits();
                            double halfX = (limits.Right - limits.Left) / 2;
                            double halfY = (limits.Top - limits.Bottom) / 2;
                            BiosensorCh2PlotView.Plot.Axes.SetLimits(
                                coords.X - halfX, coords.X + halfX,
                                coords.Y - halfY, coords.Y + halfY);
                            BiosensorCh2PlotView.Refresh();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
        }

        private void OnBiosensorTemperatureCheckChanged(object sender, CheckedChangedEventArgs e)
        {
            _biosensorShowTemperature = e.Value;
            var v = biosensorVariables[currentDevice];
            if (v.panelSelected == 1) UpdateBiosensorPlots();
        }

        private async void OnBiosensorCh1RecoverData_Clicked(object sender, EventArgs e)
        {
            var v  = biosensorVariables[currentDevice];
            var ble = bluetooth[currentDevice];
            int deviceIdx = currentDevice;
            if (v._isDownloadingViaWifi) return;

            v._isDownloadingViaWifi = true;
            BiosensorCh1RecoverDataButton.Text = "CONNECTING...";
            string deviceSsid = ble.bleName.Trim();
            bool connected = await ConnectToWifiNativeAsync(deviceSsid, "YOUR_DEVICE_WIFI_PASSWORD");

            if (connected)
            {
                BiosensorCh1RecoverDataButton.Text = "DOWNLOADING...";
                await System.Threading.Tasks.Task.Delay(2500);
                await DownloadBiosensorHistoryViaWifiAsync(v, deviceIdx);
            }
            else
            {
                await DisplayAlert("Connection Failed", $"Could not connect to {deviceSsid} Wi-Fi or request timed out.", "OK");
                v._isDownloadingViaWifi = false;
                MainThread.BeginInvokeOnMainThread(() => BiosensorCh1RecoverDataButton.Text = "RECOVER DATA");
            }
        }

        private async void OnBiosensorCh2RecoverData_Clicked(object sender, EventArgs e)
        {
            var v  = biosensorVariables[currentDevice];
            var ble = bluetooth[currentDevice];
            int deviceIdx = currentDevice;
            if (v._isDownloadingViaWifi) return;

            v._isDownloadingViaWifi = true;
            BiosensorCh2RecoverDataButton.Text = "CONNECTING...";
            string deviceSsid = ble.bleName.Trim();
            bool connected = await ConnectToWifiNativeAsync(deviceSsid, "YOUR_DEVICE_WIFI_PASSWORD");

            if (connected)
            {
                BiosensorCh2RecoverDataButton.Text = "DOWNLOADING...";
                await System.Threading.Tasks.Task.Delay(2500);
                await DownloadBiosensorHistoryViaWifiAsync(v, deviceIdx);
            }
            else
            {
                await DisplayAlert("Connection Failed", $"Could not connect to {deviceSsid} Wi-Fi or request timed out.", "OK");
                v._isDownloadingViaWifi = false;
                MainThread.BeginInvokeOnMainThread(() => BiosensorCh2RecoverDataButton.Text = "RECOVER DATA");
            }
        }
        private void OnRockerAngleSliderChanged(object sender, ValueChangedEventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            variables.angle = (int)e.NewValue;
            RockerAngleEntry.Text = variables.angle.ToString();
        }

        private void OnRockerAngleEntryChanged(object sender, TextChangedEventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            if (int.TryParse(e.NewTextValue, out var value) && value >= -MaxAngle && value <= MaxAngle)
            {
                variables.angle = value;
                RockerAngleSlider.Value = value;
            }
        }

        private void OnRockerRpmSliderChanged(object sender, ValueChangedEventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            variables.rpm = (int)e.NewValue;
            RockerRpmEntry.Text = variables.rpm.ToString();
        }

        private void OnRockerRpmEntryChanged(object sender, TextChangedEventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            if (int.TryParse(e.NewTextValue, out var value) && value >= 1 && value <= 15)
            {
                variables.rpm = value;
                RockerRpmSlider.Value = value;
            }
        }

        private async void OnRockerMoveManualClicked(object sender, EventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            await SendRockerStateImmediateAsync(variables, bluetooth[currentDevice]);
        }

        private async void OnRockerSetZeroClicked(object sender, EventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            variables.tareAngle = true;
            variables.angle = 0;

            RockerAngleEntry.Text = "0";
            RockerAngleSlider.Value = 0;

            await SendRockerStateImmediateAsync(variables, bluetooth[currentDevice]);
        }

        private void OnRockerMoveToAngleSq_Clicked(object sender, EventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            if (variables.moveToAngle_Sq_Visible)
            {
                RockerAllPanelsHide();
            }
            else
            {
                RockerOnePanelShow(RockerMoveToAnglePanel, RockerMoveToAngleButton, "MOVE TO ANGLE", "MOVE TO ANGLE");
                variables.moveToAngle_Sq_Visible = true;
            }
            UpdateButtonVisual(RockerMoveToAngleButton, variables.moveToAngle_Sq_Visible, "MOVE TO ANGLE", "MOVE TO ANGLE");
        }

        private void OnRockerWaitTSq_Clicked(object sender, EventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            if (variables.waitTime_Sq_Visible)
            {
                RockerAllPanelsHide();
            }
            else
            {
                RockerOnePanelShow(RockerWaitTimePanel, RockerWaitTimeButton, "WAIT TIME", "WAIT TIME");
                variables.waitTime_Sq_Visible = true;
            }
            UpdateButtonVisual(RockerWaitTimeButton, variables.waitTime_Sq_Visible, "WAIT TIME", "WAIT TIME");
        }

        private void OnRockerSpeedSq_Clicked(object sender, EventArgs e)
        {
            var variables = rockerVariables[currentDevice];
            if (variables.speed_Sq_Visible)
            {
                RockerAllPanelsHide();
            }
            else
            {
                RockerOnePanelShow(RockerSpeedPanel, RockerSpeedButton, "SPEED", "SPEED");
                variables.speed_Sq_Visible = true;
            }
            UpdateButtonVisual(RockerSpeedButton, variables.speed_Sq_Visible, "SPEED", "SPEED");
        }
    }
}
