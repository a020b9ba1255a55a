using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using System.Text;
using BlePermission = Microsoft.Maui.ApplicationModel.Permissions.Bluetooth;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Shapes = Microsoft.Maui.Controls.Shapes;
#if ANDROID
using Android.Net;
using Android;
using Android.Net.Wifi;
using Android.Content;
using AndroidX.Core.App;
using AndroidX.Core.Content;
#elif WINDOWS
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Microsoft.Maui.Networking;
#elif IOS || MACCATALYST
using SystemConfiguration;
using System.Net.Http;
#endif

namespace FlowController;

public partial class MainPage : ContentPage
{
    // ==============================================
    // EVENT HANDLERS FOR FLOW AND VOLTAGE PLOTS
    // ==============================================

    private void OnFlowPlotClicked(object sender, TappedEventArgs e)
    {
        try
        {
            var v = flowcontrollerVariables[currentDevice];
            if (v.FlowData.Count == 0)
            {
                return;
            }

            var position = e.GetPosition((Element)sender);
            if (!position.HasValue)
            {
                return;
            }

            var tapCoordinates = new ScottPlot.Pixel((float)position.Value.X, (float)position.Value.Y);
            var newCoordinates = FlowPlotView.Plot.GetCoordinates(tapCoordinates);

            var closestDataPoint = v.FlowData
                .Select(d => new { DataPoint = d, Distance = GetDistance(d.Time, d.Value, newCoordinates.X, newCoordinates.Y) })
                .OrderBy(x => x.Distance)
                .FirstOrDefault();

            if (closestDataPoint != null)
            {
                var seconds = ConvertTimeToSeconds(closestDataPoint.DataPoint.Time);
                var flowValue = closestDataPoint.DataPoint.Value;
                var timeSpan = TimeSpan.FromSeconds(seconds);
                var timeFormatted = $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FlowValueLabel.Text = $"{timeFormatted} | {flowValue:F2} μl/min";
                });

                if (!v._flowAutoScale)
                {
                    try
                    {
                        var axisLimits = FlowPlotView.Plot.Axes.GetLimits();
                        double xHalfRange = (axisLimits.Right - axisLimits.Left) / 2;
                        double yHalfRange = (axisLimits.Top - axisLimits.Bottom) / 2;

                        FlowPlotView.Plot.Axes.SetLimits(
                            newCoordinates.X - xHalfRange,
                            newCoordinates.X + xHalfRange,
                            newCoordinates.Y - yHalfRange,
                            newCoordinates.Y + yHalfRange);
                        FlowPlotView.Refresh();
                    }
                    catch { }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnVoltagePlotClicked(object sender, TappedEventArgs e)
    {
        try
        {
            var v = flowcontrollerVariables[currentDevice];
            if (v.VoltageData.Count == 0)
            {
                return;
            }

            var position = e.GetPosition((Element)sender);
            if (!position.HasValue)
            {
                return;
            }

            var tapCoordinates = new ScottPlot.Pixel((float)position.Value.X, (float)position.Value.Y);
            var newCoordinates = VoltagePlotView.Plot.GetCoordinates(tapCoordinates);

            var closestDataPoint = v.VoltageData
                .Select(d => new { DataPoint = d, Distance = GetDistance(d.Time, d.Value, newCoordinates.X, newCoordinates.Y) })
                .OrderBy(x => x.Distance)
                .FirstOrDefault();

            if (closestDataPoint != null)
            {
                var seconds = ConvertTimeToSeconds(closestDataPoint.DataPoint.Time);
                var voltageValue = closestDataPoint.DataPoint.Value;
                var timeSpan = TimeSpan.FromSeconds(seconds);
                var timeFormatted = $"{(int)timeSpan.TotalHours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    VoltageValueLabel.Text = $"{timeFormatted} | {voltageValue:F2} V";
                });

                if (!v._voltageAutoScale)
                {
                    try
                    {
                        var axisLimits = VoltagePlotView.Plot.Axes.GetLimits();
                        double xHalfRange = (axisLimits.Right - axisLimits.Left) / 2;
                        double yHalfRange = (axisLimits.Top - axisLimits.Bottom) / 2;

                        VoltagePlotView.Plot.Axes.SetLimits(
                            newCoordinates.X - xHalfRange,
                            newCoordinates.X + xHalfRange,
                            newCoordinates.Y - yHalfRange,
                            newCoordinates.Y + yHalfRange);
                        VoltagePlotView.Refresh();
                    }
                    catch { }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private double GetDistance(DateTime time, double value, double x, double y)
    {
        return Math.Abs(ConvertTimeToSeconds(time) - x);
    }

    private double ConvertTimeToSeconds(DateTime time)
    {
        return (time - flowcontrollerVariables[currentDevice]._t0).TotalSeconds;
    }

    // ==============================================
    // SCREENSHOT AND BUTTON HANDLERS
    // ==============================================

    private async void OnScreenshotFlowButton_Clicked(object sender, EventArgs e)
    {
        await SavePlotScreenshot(FlowPlotView.Plot, "Flow");
    }

    private async void OnScreenshotVoltageButton_Clicked(object sender, EventArgs e)
    {
        await SavePlotScreenshot(VoltagePlotView.Plot, "Voltage");
    }

    // ==============================================
    // DATA RECOVERY HANDLER (Wi-Fi download)
    // ==============================================
    /// <summary>
    /// Connects to the device's own Wi-Fi network and downloads its stored history.
    /// </summary>
    private async void OnRecoverData_Clicked(object sender, EventArgs e)
    {
        var v = flowcontrollerVariables[currentDevice];
        var ble = bluetooth[currentDevice];
        int deviceIdx = currentDevice;

        if (v._isDownloadingViaWifi) return;

        v._isDownloadingViaWifi = true;
        RecoverDataButton.Text = "CONNECTING...";

        string deviceSsid = ble.bleName.Trim();
        bool connected = await ConnectToWifiNativeAsync(deviceSsid, "<WIFI_PASSWORD>");

        if (connected)
        {
            RecoverDataButton.Text = "DOWNLOADING...";

            // Give the Wi-Fi connection time to settle before downloading
            await Task.Delay(2500);

            await DownloadHistoryViaWifiAsync(v, deviceIdx);
        }
        else
        {
            await DisplayAlert("Connection Failed", "Could not connect to " + deviceSsid + " Wi-Fi or request timed out.", "OK");
            v._isDownloadingViaWifi = false;
            MainThread.BeginInvokeOnMainThread(() => RecoverDataButton.Text = "RECOVER DATA");
        }
    }

    private static string DeviceAccessPointUrl => Preferences.Get("WifiAccessPointUrl", "http://192.168.4.1");

    // The operating system joins the device's network; this checks that its access point answers.
    private async Task<bool> ConnectToWifiNativeAsync(string ssid, string password)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(DeviceAccessPointUrl + "/");
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ==============================================
    // KEYPAD/WIDGET PANEL HANDLER METHODS
    // ==============================================

    private void OnFlowSPSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.flowSP_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(FlowSetpointPanel, FlowSetpointButton, "FLOW SP", "FLOW SP");
            vars.flowSP_Sq_Visible = true;
        }
        UpdateButtonVisual(FlowSetpointButton, vars.flowSP_Sq_Visible, "FLOW SP", "FLOW SP");
    }

    private void OnWaitTSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.waitTime_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(WaitTimePanel, WaitTimeButton, "WAIT TIME", "WAIT TIME");
            vars.waitTime_Sq_Visible = true;
        }
        UpdateButtonVisual(WaitTimeButton, vars.waitTime_Sq_Visible, "WAIT TIME", "WAIT TIME");
    }

    private void OnWaitVSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.waitVolume_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(WaitVolumePanel, WaitVolumeButton, "WAIT VOL", "WAIT VOL");
            vars.waitVolume_Sq_Visible = true;
        }
        UpdateButtonVisual(WaitVolumeButton, vars.waitVolume_Sq_Visible, "WAIT VOL", "WAIT VOL");
    }

    private void OnPurgeSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.purge_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(PurgePanel, PurgeSequenceButton, "PURGE", "PURGE");
            vars.purge_Sq_Visible = true;
        }
        UpdateButtonVisual(PurgeSequenceButton, vars.purge_Sq_Visible, "PURGE", "PURGE");
    }

    private void OnLoopSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.loop_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(LoopPanel, LoopButton, "LOOP", "LOOP");
            vars.loop_Sq_Visible = true;
        }
        UpdateButtonVisual(LoopButton, vars.loop_Sq_Visible, "LOOP", "LOOP");
    }

    private void OnStartStopSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.onOff_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(StartStopPanel, StartStopControllerButton, "START / STOP", "START / STOP");
            vars.onOff_Sq_Visible = true;
        }
        UpdateButtonVisual(StartStopControllerButton, vars.onOff_Sq_Visible, "START / STOP", "START / STOP");
    }

    private void OnDatalogSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.datalog_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(DatalogPanel, DatalogButton, "DATALOG", "DATALOG");
            vars.datalog_Sq_Visible = true;
        }
        UpdateButtonVisual(DatalogButton, vars.datalog_Sq_Visible, "DATALOG", "DATALOG");
    }

    private void OnCopyStepSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.copyStep_Sq_Visible)
        {
            AllPanelsHide();
        }
        else
        {
            OnePanelShow(CopyStepPanel, CopyStepButton, "COPY STEP", "COPY STEP");
            vars.copyStep_Sq_Visible = true;
        }
        UpdateButtonVisual(CopyStepButton, vars.copyStep_Sq_Visible, "COPY STEP", "COPY STEP");
    }

    // ==============================================
    // ADD BUTTON HANDLERS
    // ==============================================

    private void OnFlowSPAddSq_Clicked(object sender, EventArgs e)
    {
        if (!double.TryParse(FlowSetpointValue.Text, out double value))
        {
            return;
        }

        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Set Flow Setpoint {value} μl/min",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Set Flow Setpoint {value} μl/min",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnWaitTAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(WaitTimeHoursValue.Text, out int hours))
        {
            hours = 0;
        }

        if (!int.TryParse(WaitTimeMinutesValue.Text, out int minutes))
        {
            minutes = 0;
        }

        if (!int.TryParse(WaitTimeSecondsValue.Text, out int seconds))
        {
            seconds = 0;
        }

        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Wait {hours}h {minutes}min {seconds}s",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Wait {hours}h {minutes}min {seconds}s",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnWaitVAddSq_Clicked(object sender, EventArgs e)
    {
        if (!double.TryParse(WaitVolumeValue.Text, out double value))
        {
            return;
        }

        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Wait {value} μl",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Wait {value} μl",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnPurgeOnSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Purge ON",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Purge ON",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnPurgeOffSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Purge OFF",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Purge OFF",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnStartSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Start Device",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Start Device",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnStopSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Stop Device",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Stop Device",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnDatalogStartSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Datalog START",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Datalog START",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnDatalogStopSq_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Datalog STOP",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Datalog STOP",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnCopyStepAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(CopyFromStepValue.Text, out int fromStep) ||
            !int.TryParse(CopyToStepValue.Text, out int toStep))
        {
            DisplayAlert("Error", "Please enter valid numeric values", "OK");
            return;
        }

        var vars = flowcontrollerVariables[currentDevice];
        if (fromStep < 1 || toStep < 1 ||
            fromStep > vars.SequenceSteps.Count || toStep > vars.SequenceSteps.Count)
        {
            DisplayAlert("Error", $"Steps must be between 1 and {vars.SequenceSteps.Count}", "OK");
            return;
        }

        if (fromStep > toStep)
        {
            DisplayAlert("Error", "Initial step cannot be greater than final step", "OK");
            return;
        }

        List<string> stepsToCopy = new List<string>();
        for (int i = fromStep - 1; i < toStep; i++)
        {
            string stepText = vars.SequenceSteps[i].BaseText;
            stepText = stepText.StartsWith("► ") ? stepText.Substring(2) :
                       stepText.StartsWith("  ") ? stepText.Substring(2) : stepText;
            string commandPart = stepText.Substring(stepText.IndexOf(':') + 1).Trim();
            stepsToCopy.Add(commandPart);
        }

        int insertStart = _selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count
            ? _selectedSequenceStepIndex + 1
            : vars.SequenceSteps.Count;

        foreach (var stepCommand in stepsToCopy)
        {
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertStart + 1}: {stepCommand}",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertStart, newStep);
            insertStart++;
        }

        RenumberSequenceSteps(vars);
        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private void OnLoopAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(LoopFromStepValue.Text, out int fromStep) ||
            !int.TryParse(LoopNumberOfTimesValue.Text, out int times))
        {
            return;
        }

        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex >= 0 && _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            int insertIndex = _selectedSequenceStepIndex + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {insertIndex + 1}: Loop from Step {fromStep}, {times} times",
                Progress = ""
            };
            vars.SequenceSteps.Insert(insertIndex, newStep);
            RenumberSequenceSteps(vars);
        }
        else
        {
            int newStepNumber = vars.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem
            {
                BaseText = $"Step {newStepNumber}: Loop from Step {fromStep}, {times} times",
                Progress = ""
            };
            vars.SequenceSteps.Add(newStep);
        }

        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    // ==============================================
    // SEQUENCE OPERATION HANDLERS
    // ==============================================

    /// <summary>
    /// Handles the START/STOP button click for sequence execution.
    /// Toggles between starting and stopping a sequence on the device.
    /// When starting: sends sequence steps to device if needed, then sends R1; start command
    /// When stopping: sends R0; stop command to device
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">Event arguments.</param>
    private async void OnStartStopSequence_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        var ble = bluetooth[currentDevice];

        if (vars._isSequenceRunning)
        {
            if (ble._fcCharacteristic != null && ble._fcCharacteristic.CanWrite)
            {
                try
                {
                    byte[] stopSeqData = Encoding.UTF8.GetBytes("R0;");
                    await ble._fcCharacteristic.WriteAsync(stopSeqData);
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Failed to stop sequence on device", "OK");
                }
            }
        }
        else
        {
            if (vars.SequenceSteps.Count == 0 && !vars.deviceHasSequence)
            {
                await DisplayAlert("No Sequence", "No sequence loaded on app or device.", "OK");
                return;
            }

            if (vars.SequenceSteps.Count > 0)
            {
                try
                {
                    await SendSequenceToDevice(vars, ble);
                    await Task.Delay(MainLoopIntervalMs);
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Failed to send sequence to device", "OK");
                    return;
                }
            }

            if (ble._fcCharacteristic != null && ble._fcCharacteristic.CanWrite)
            {
                try
                {
                    byte[] startSeqData = Encoding.UTF8.GetBytes("R1;");
                    await ble._fcCharacteristic.WriteAsync(startSeqData);
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Failed to start sequence on device", "OK");
                }
            }
            else
            {
                await DisplayAlert("Error", "Device not ready", "OK");
            }
        }
    }

    private void OnSequenceStepTapped(object sender, TappedEventArgs e)
    {
        if (sender is not Border border)
            return;

        var step = border.BindingContext as SequenceStepItem;
        if (step == null)
            return;

        var vars = flowcontrollerVariables[currentDevice];
        int targetIndex = vars.SequenceSteps.IndexOf(step);

        if (_selectedSequenceStepIndex == targetIndex)
        {
            _selectedSequenceStepIndex = -1;
            SequenceStepsCollection.SelectedItem = null;
            border.BackgroundColor = Colors.White;
            border.Stroke = Colors.Transparent;
            return;
        }

        if (_selectedSequenceStepIndex >= 0 &&
            _selectedSequenceStepIndex < vars.SequenceSteps.Count)
        {
            vars.SequenceSteps[_selectedSequenceStepIndex].IsSelected = false;
        }

        border.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#E8F5E9");
        border.Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#1A642C");
        _selectedSequenceStepIndex = targetIndex;
    }

    private void OnDeleteStepSequence_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (_selectedSequenceStepIndex < 0 ||
            _selectedSequenceStepIndex >= vars.SequenceSteps.Count)
        {
            DisplayAlert("No Selection", "Please select a step to delete", "OK");
            return;
        }

        vars.SequenceSteps.RemoveAt(_selectedSequenceStepIndex);
        RenumberSequenceSteps(vars);
        _selectedSequenceStepIndex = -1;
        SequenceStepsCollection.SelectedItem = null;
    }

    private async void OnDeleteAllSequence_Clicked(object sender, EventArgs e)
    {
        var vars = flowcontrollerVariables[currentDevice];
        if (vars.SequenceSteps.Count == 0)
        {
            await DisplayAlert("Empty Sequence", "There are no steps to delete", "OK");
            return;
        }

        bool confirm = await DisplayAlert("Delete All Steps",
            $"Are you sure you want to delete all {vars.SequenceSteps.Count} steps?",
            "Delete", "Cancel");

        if (confirm)
        {
            vars.SequenceSteps.Clear();
            _selectedSequenceStepIndex = -1;
            SequenceStepsCollection.SelectedItem = null;
        }
    }
}
