using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using ScottPlot.Maui;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
#if ANDROID
    using Android.Content;
    using Android.Net;
    using Android.Net.Wifi.P2p;
#endif
#if WINDOWS
    using Windows.Networking.Connectivity;
    using Microsoft.UI.Xaml.Controls;
#endif
using ScottPlot;

namespace FlowController;

public partial class MainPage : ContentPage
{
    private void OnRockerMoveToAngleAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(RockerMoveToAngleValue.Text, out int angle)) return;
        if (angle < -MaxAngle || angle > MaxAngle) { DisplayAlert("Error", $"Angle must be between -{MaxAngle} and {MaxAngle}", "OK"); return; }

        var rockerData = rockerVariables[currentDevice];
        if (_selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count)
        {
            int insertIndex = _selectedRockerSequenceStepIndex + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {insertIndex + 1}: Move to Angle {angle}°", Progress = "" };
            rockerData.SequenceSteps.Insert(insertIndex, newStep);
            RenumberRockerSequenceSteps(rockerData);
        }
        else
        {
            int stepNumber = rockerData.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {stepNumber}: Move to Angle {angle}°", Progress = "" };
            rockerData.SequenceSteps.Add(newStep);
        }
        // Deselect step after adding
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }

    private void OnRockerWaitTAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(RockerWaitTimeHoursValue.Text, out int hours)) hours = 0;
        if (!int.TryParse(RockerWaitTimeMinutesValue.Text, out int minutes)) minutes = 0;
        if (!int.TryParse(RockerWaitTimeSecondsValue.Text, out int seconds)) seconds = 0;

        var rockerData = rockerVariables[currentDevice];
        if (_selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count)
        {
            int insertIndex = _selectedRockerSequenceStepIndex + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {insertIndex + 1}: Wait {hours}h {minutes}min {seconds}s", Progress = "" };
            rockerData.SequenceSteps.Insert(insertIndex, newStep);
            RenumberRockerSequenceSteps(rockerData);
        }
        else
        {
            int stepNumber = rockerData.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {stepNumber}: Wait {hours}h {minutes}min {seconds}s", Progress = "" };
            rockerData.SequenceSteps.Add(newStep);
        }
        // Deselect step after adding
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }

    private void OnRockerSpeedAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(RockerSpeedValue.Text, out int speed)) return;

        var rockerData = rockerVariables[currentDevice];
        if (_selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count)
        {
            int insertIndex = _selectedRockerSequenceStepIndex + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {insertIndex + 1}: Speed {speed} RPM", Progress = "" };
            rockerData.SequenceSteps.Insert(insertIndex, newStep);
            RenumberRockerSequenceSteps(rockerData);
        }
        else
        {
            int stepNumber = rockerData.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {stepNumber}: Speed {speed} RPM", Progress = "" };
            rockerData.SequenceSteps.Add(newStep);
        }
        // Deselect step after adding
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }

    // Rocker sequence step management methods
    private void OnRockerSequenceStepTapped(object sender, TappedEventArgs e)
    {
        if (sender is Border border && border.BindingContext is SequenceStepItem stepItem)
        {
            var rockerData = rockerVariables[currentDevice];
            int stepIndex = rockerData.SequenceSteps.IndexOf(stepItem);

            // Toggle selection
            if (_selectedRockerSequenceStepIndex == stepIndex)
            {
                // Deselect
                _selectedRockerSequenceStepIndex = -1;
                stepItem.IsSelected = false;
                border.BackgroundColor = Colors.White;
                border.Stroke = Colors.Transparent;
            }
            else
            {
                // Deselect previous
                if (_selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count)
                {
                    rockerData.SequenceSteps[_selectedRockerSequenceStepIndex].IsSelected = false;
                }

                // Select new
                _selectedRockerSequenceStepIndex = stepIndex;
                stepItem.IsSelected = true;
                border.BackgroundColor = Color.FromArgb("#E8F5E9");
                border.Stroke = Color.FromArgb("#1A642C");
            }
        }
    }

    private async void OnRockerStartStopSequence_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        var ble = bluetooth[currentDevice];
        
        if (rockerData._isSequenceRunning)
        {
            // Stop sequence - SEQUENCE STOP
            if (ble._rcCharacteristic != null && ble._rcCharacteristic.CanWrite)
            {
                try
                {
                    // Send R0; to stop
                    byte[] data = System.Text.Encoding.UTF8.GetBytes("R0;");
                    await ble._rcCharacteristic.WriteAsync(data);
                    // Don't set _isSequenceRunning here - wait for device response
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Failed to stop sequence on device", "OK");
                }
            }
        }
        else
        {
            // Start sequence
            // Check if app has steps OR device has sequence
            if (rockerData.SequenceSteps.Count == 0 && !rockerData.deviceHasSequence)
            {
                await DisplayAlert("No Sequence", "No sequence loaded on app or device.", "OK");
                return;
            }
            
            // Only send sequence if app has steps (otherwise use device's existing sequence)
            if (rockerData.SequenceSteps.Count > 0)
            {
                try
                {
                    await SendRockerSequenceToDevice(rockerData, ble);
                    await Task.Delay(MainLoopIntervalMs);  // Give device time to process
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "Failed to send sequence to device", "OK");
                    return;
                }
            }
            
            // Send R1; to start
            if (ble._rcCharacteristic != null && ble._rcCharacteristic.CanWrite)
            {
                try
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes("R1;");
                    await ble._rcCharacteristic.WriteAsync(data);
                    // Don't set _isSequenceRunning here - wait for device response
                }
                catch (Exception ex)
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

    private void OnRockerDeleteStepSequence_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        if (_selectedRockerSequenceStepIndex < 0 || _selectedRockerSequenceStepIndex >= rockerData.SequenceSteps.Count)
        {
            DisplayAlert("No Selection", "Please select a step to delete", "OK");
            return;
        }

        rockerData.SequenceSteps.RemoveAt(_selectedRockerSequenceStepIndex);
        RenumberRockerSequenceSteps(rockerData);
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }

    private async void OnRockerDeleteAllSequence_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        if (rockerData.SequenceSteps.Count == 0)
        {
            await DisplayAlert("Empty Sequence", "There are no steps to delete", "OK");
            return;
        }

        bool confirm = await DisplayAlert("Delete All Steps", 
            $"Are you sure you want to delete all {rockerData.SequenceSteps.Count} steps?", 
            "Delete", "Cancel");

        if (confirm)
        {
            rockerData.SequenceSteps.Clear();
            _selectedRockerSequenceStepIndex = -1;
            RockerSequenceStepsCollection.SelectedItem = null;
        }
    }

    private async void OnRockerImportSequence_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        
        // Find devices with sequences
        var devicesWithSequences = new List<int>();
        for (int i = 0; i < numberOfDevices; i++)
        {
            if (i != currentDevice && rockerVariables[i].SequenceSteps.Count > 0)
            {
                devicesWithSequences.Add(i);
            }
        }
        
        if (devicesWithSequences.Count == 0)
        {
            await DisplayAlert("No Sequences", "No other rocker devices have sequences to import", "OK");
            return;
        }
        
        // Show selection dialog
        string[] deviceOptions = devicesWithSequences
            .Select(i => $"Device {i + 1} ({rockerVariables[i].SequenceSteps.Count} steps)")
            .ToArray();
        
        string selection = await DisplayActionSheet("Import Sequence From:", "Cancel", null, deviceOptions);
        
        if (selection == null || selection == "Cancel")
            return;
        
        int selectedDeviceIndex = -1;
        for (int i = 0; i < deviceOptions.Length; i++)
        {
            if (deviceOptions[i] == selection)
            {
                selectedDeviceIndex = devicesWithSequences[i];
                break;
            }
        }
        
        if (selectedDeviceIndex < 0)
            return;
        
        // Confirm if current sequence has steps
        if (rockerData.SequenceSteps.Count > 0)
        {
            bool confirm = await DisplayAlert("Replace Sequence?", 
                $"Current device has {rockerData.SequenceSteps.Count} steps. Replace with {rockerVariables[selectedDeviceIndex].SequenceSteps.Count} steps from Device {selectedDeviceIndex + 1}?", 
                "Replace", "Cancel");
            
            if (!confirm)
                return;
            
            rockerData.SequenceSteps.Clear();
        }
        
        // Copy sequence steps
        foreach (var step in rockerVariables[selectedDeviceIndex].SequenceSteps)
        {
            string baseText = step.BaseText.StartsWith("► ") ? step.BaseText.Substring(2) : 
                             step.BaseText.StartsWith("  ") ? step.BaseText.Substring(2) : step.BaseText;
            
            int parenIndex = baseText.IndexOf(" (");
            if (parenIndex > 0)
            {
                baseText = baseText.Substring(0, parenIndex);
            }
            
            var newStep = new SequenceStepItem { BaseText = baseText, Progress = "" };
            rockerData.SequenceSteps.Add(newStep);
        }
        
        RenumberRockerSequenceSteps(rockerData);
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
        
        await DisplayAlert("Success", $"Imported {rockerData.SequenceSteps.Count} steps from Device {selectedDeviceIndex + 1}", "OK");
    }

    private async void OnRockerStartAllSequences_Clicked(object sender, EventArgs e)
    {
        // Find devices that have sequences and are connected
        var deviceIndicesWithSequence = new List<int>();
        for (int i = 0; i < numberOfDevices; i++)
        {
            var ble = bluetooth[i];
            if (!ble.bluetoothConnected) continue;
            
            bool hasSequence = false;
            bool isRunning = false;
            
            if (ble.deviceType == 2) // Rocker
            {
                var rockerData = rockerVariables[i];
                hasSequence = rockerData.SequenceSteps.Count > 0;
                isRunning = rockerData._isSequenceRunning;
            }
            else if (ble.deviceType == 0) // FlowController
            {
                var flowData = flowcontrollerVariables[i];
                hasSequence = flowData.SequenceSteps.Count > 0;
                isRunning = flowData._isSequenceRunning;
            }
            
            if (hasSequence && !isRunning)
            {
                deviceIndicesWithSequence.Add(i);
            }
        }
        
        if (deviceIndicesWithSequence.Count == 0)
        {
            await DisplayAlert("No Sequences", "No connected devices with sequences ready to start", "OK");
            return;
        }
        
        // Show device selection dialog
        List<int> selectedDevices = await ShowRockerStartAllSequencesDialog(deviceIndicesWithSequence);
        
        if (selectedDevices == null || selectedDevices.Count == 0)
            return;
        
        // Start sequences on selected devices
        int startedCount = 0;
        var failedDevices = new List<int>();
        foreach (int i in selectedDevices)
        {
            var ble = bluetooth[i];
            try
            {
                if (ble.deviceType == 2) // Rocker
                {
                    var rockerData = rockerVariables[i];
                    await SendRockerSequenceToDevice(rockerData, ble);
                    await Task.Delay(300);
                    if (ble._rcCharacteristic != null && ble._rcCharacteristic.CanWrite)
                    {
                        byte[] data = System.Text.Encoding.UTF8.GetBytes("R1;");
                        await ble._rcCharacteristic.WriteAsync(data);
                    }
                    startedCount++;
                }
                else if (ble.deviceType == 0) // FlowController
                {
                    var flowData = flowcontrollerVariables[i];
                    await SendSequenceToDevice(flowData, ble);
                    await Task.Delay(300);
                    if (ble._fcCharacteristic != null && ble._fcCharacteristic.CanWrite)
                    {
                        byte[] data = System.Text.Encoding.UTF8.GetBytes("R1;");
                        await ble._fcCharacteristic.WriteAsync(data);
                    }
                    startedCount++;
                }
            }
            catch (Exception ex)
            {
                // Failed to start sequence on device
                failedDevices.Add(i);
            }
        }
        
        string deviceList = string.Join(", ", selectedDevices.Except(failedDevices).Select(i => $"Device {i + 1}"));
        string failedList = failedDevices.Count > 0 ? "\nFailed on: " + string.Join(", ", failedDevices.Select(i => $"Device {i + 1}")) : "";
        await DisplayAlert("Success", $"Started {startedCount} sequence{(startedCount > 1 ? "s" : "")} on:\n{deviceList}{failedList}", "OK");
    }

    private async void OnRockerSaveSequenceToDevice_Clicked(object sender, EventArgs e)
    {
        if (rockerVariables[currentDevice].SequenceSteps.Count == 0)
        {
            await DisplayAlert("Error", "No steps to save", "OK");
            return;
        }
        
        // Find all connected devices with sequences
        var devicesWithSequences = new List<int>();
        for (int i = 0; i < numberOfDevices; i++)
        {
            if (bluetooth[i].bluetoothConnected)
            {
                var deviceType = bluetooth[i].deviceType;
                if ((deviceType == 0 && flowcontrollerVariables[i].SequenceSteps.Count > 0) ||
                    (deviceType == 2 && rockerVariables[i].SequenceSteps.Count > 0))
                {
                    devicesWithSequences.Add(i);
                }
            }
        }
        
        if (devicesWithSequences.Count == 0)
        {
            await DisplayAlert("No Devices", "No devices connected to save sequence", "OK");
            return;
        }
        
        // Show custom device selection dialog
        List<int> selectedDevices = await ShowRockerDeviceSelectionDialog(devicesWithSequences, currentDevice);
        
        if (selectedDevices == null || selectedDevices.Count == 0)
            return;
        
        // Save to selected devices
        int savedCount = 0;
        var failedDevices = new List<int>();
        foreach (int deviceIndex in selectedDevices)
        {
            try
            {
                if (bluetooth[deviceIndex].deviceType == 0)
                {
                    await SendSequenceToDevice(flowcontrollerVariables[deviceIndex], bluetooth[deviceIndex]);
                }
                else if (bluetooth[deviceIndex].deviceType == 2)
                {
                    await SendRockerSequenceToDevice(rockerVariables[deviceIndex], bluetooth[deviceIndex]);
                }
                savedCount++;
            }
            catch (Exception ex)
            {
                // Failed to save sequence to device
                failedDevices.Add(deviceIndex);
            }
        }
        
        string deviceList = string.Join(", ", selectedDevices.Except(failedDevices).Select(i => $"Device {i + 1}"));
        string failedList = failedDevices.Count > 0 ? "\nFailed on: " + string.Join(", ", failedDevices.Select(i => $"Device {i + 1}")) : "";
        await DisplayAlert("Success", $"Sequence saved to {savedCount} device(s):\n{deviceList}{failedList}", "OK");
    }

    private void OnRockerLoopSq_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        if (rockerData.loop_Sq_Visible)
        {
            RockerAllPanelsHide();
        }
        else
        {
            RockerOnePanelShow(RockerLoopPanel, RockerLoopButton, "LOOP", "LOOP");
            rockerData.loop_Sq_Visible = true;
        }
        UpdateButtonVisual(RockerLoopButton, rockerData.loop_Sq_Visible, "LOOP", "LOOP");
    }

    private void OnRockerLoopAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(RockerLoopFromStepValue.Text, out int fromStep)) return;
        if (!int.TryParse(RockerLoopNumberOfTimesValue.Text, out int times)) return;

        var rockerData = rockerVariables[currentDevice];
        if (_selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count)
        {
            int insertIndex = _selectedRockerSequenceStepIndex + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {insertIndex + 1}: Loop from Step {fromStep}, {times} times", Progress = "" };
            rockerData.SequenceSteps.Insert(insertIndex, newStep);
            RenumberRockerSequenceSteps(rockerData);
        }
        else
        {
            int stepNumber = rockerData.SequenceSteps.Count + 1;
            var newStep = new SequenceStepItem { BaseText = $"Step {stepNumber}: Loop from Step {fromStep}, {times} times", Progress = "" };
            rockerData.SequenceSteps.Add(newStep);
        }
        // Deselect step after adding
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }

    private void OnRockerCopySq_Clicked(object sender, EventArgs e)
    {
        var rockerData = rockerVariables[currentDevice];
        if (rockerData.copyStep_Sq_Visible)
        {
            RockerAllPanelsHide();
        }
        else
        {
            RockerOnePanelShow(RockerCopyStepPanel, RockerCopyStepButton, "COPY STEP", "COPY STEP");
            rockerData.copyStep_Sq_Visible = true;
        }
        UpdateButtonVisual(RockerCopyStepButton, rockerData.copyStep_Sq_Visible, "COPY STEP", "COPY STEP");
    }

    private void OnRockerCopyAddSq_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(RockerCopyFromStepValue.Text, out int fromStep) || !int.TryParse(RockerCopyToStepValue.Text, out int toStep))
        {
            DisplayAlert("Error", "Please enter valid numeric values", "OK");
            return;
        }

        var rockerData = rockerVariables[currentDevice];
        if (fromStep < 1 || toStep < 1 || fromStep > rockerData.SequenceSteps.Count || toStep > rockerData.SequenceSteps.Count)
        {
            DisplayAlert("Error", $"Steps must be between 1 and {rockerData.SequenceSteps.Count}", "OK");
            return;
        }

        if (fromStep > toStep)
        {
            DisplayAlert("Error", "Initial step cannot be greater than final step", "OK");
            return;
        }

        // Store which slice we copy so we only insert the actual range (fromStep..toStep)
        var stepsToCopyContent = new List<string>();
        for (int i = fromStep - 1; i < toStep; i++)
        {
            string baseText = rockerData.SequenceSteps[i].BaseText;
            baseText = baseText.StartsWith("► ") ? baseText.Substring(2) : 
                       baseText.StartsWith("  ") ? baseText.Substring(2) : baseText;
            string content = baseText.Substring(baseText.IndexOf(':') + 1).Trim();
            stepsToCopyContent.Add(content);
        }

        // Insert copied steps only (never the whole sequence)
        int insertPosition = _selectedRockerSequenceStepIndex >= 0 && _selectedRockerSequenceStepIndex < rockerData.SequenceSteps.Count
            ? _selectedRockerSequenceStepIndex + 1
            : rockerData.SequenceSteps.Count;

        foreach (var content in stepsToCopyContent)
        {
            var newStep = new SequenceStepItem { BaseText = $"Step {insertPosition + 1}: {content}", Progress = "" };
            rockerData.SequenceSteps.Insert(insertPosition, newStep);
            insertPosition++;
        }

        RenumberRockerSequenceSteps(rockerData);
        _selectedRockerSequenceStepIndex = -1;
        RockerSequenceStepsCollection.SelectedItem = null;
    }
}
