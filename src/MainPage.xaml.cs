/*
 * Manages Bluetooth LE connections and the page UI for several device slots. Per-slot state lives
 * in arrays indexed by currentDevice: bluetooth, flowcontrollerVariables, biosensorVariables and
 * rockerVariables. ConnectToDeviceAsync connects a scanned device into the current slot. It picks
 * a GATT service, then sets deviceType from whichever known characteristic it finds, and rebuilds
 * the layout on the main thread. UpdateDeviceTabs switches slots by turning the 1-based tab number
 * into the 0-based currentDevice and restoring that slot's connection UI. UpdateFoundDevicesList,
 * UpdateLEDs and HideAllMainPanels are the shared helpers; the layout code calls HideAllMainPanels
 * before making a single panel visible.
 */
using ScottPlot;
using ScottPlot.Plottables;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.Maui.Controls.Shapes; 
using Microsoft.Maui.Graphics; 
using Microsoft.Maui.Controls; 
using Microsoft.Maui.Storage;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using Label = Microsoft.Maui.Controls.Label;


namespace FlowController
{
    public partial class MainPage : ContentPage
    {

        /// <summary>
        /// Connects passedDevice into the slot that is current at entry and records the device,
        /// service, characteristic and deviceType in bluetooth[deviceIdx]. It returns early on null
        /// input, on a connect already in progress, when the device is connected in another slot,
        /// or when it is already connected here. Any exception disconnects the device, resets the
        /// slot and shows an alert.
        /// </summary>
        private async Task ConnectToDeviceAsync(IDevice passedDevice)
        {
            // Guard against reentrant calls while a connection attempt is already underway
            if (_isConnecting || passedDevice == null)
                return;
            // The flag is set before the try block, so the finally block clears it on every path,
            // including the early returns inside the try.
            _isConnecting = true;
            // The slot index is captured before any await because the user can switch tabs while
            // connecting. Later state writes go to this captured slot, and the UI rebuild is
            // skipped if the slot is no longer current.
            int deviceIdx = currentDevice;

            Guid targetDeviceId = passedDevice.Id;
            // This fallback name appears in the error alert and becomes bleName when the connected
            // device reports no name.
            string targetName = passedDevice.Name ?? "Unknown device";

            try
            {
                int existingSlot;
                // existingSlot is 0-based while the alert counts from 1. For example, a device
                // held at index 2 is reported as "slot 3". If the match is the current slot
                // itself, the code falls through to the same-device check.
                if (IsConnectedAnywhere(targetDeviceId, out existingSlot) && existingSlot != currentDevice)
                {
                    // The alert is only posted to the main thread, so the method returns without
                    // waiting for the user to close it.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Already connected",
                            $"This device is already connected in slot {existingSlot + 1}. " +
                            $"Disconnect it or switch to that slot.",
                            "OK");
                    });
                    return;
                }

                // Already connected to this exact device — just fix labels and return
                if (bluetooth[currentDevice].bluetoothConnected &&
                    bluetooth[currentDevice].connectedDevice?.Id == targetDeviceId)
                {


                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        labelBLEDeviceConected.IsVisible = true;
                        labelBLEDeviceConected.Text = bluetooth[currentDevice].bleName + " connected";
                        ScanDevicesButton.Text = "REFRESH DEVICES";
                        DisconnectDeviceButton.IsVisible = true;
                        Grid.SetColumnSpan(ScanDevicesButton, 1);
                        foundBLEDevicesListView.IsVisible = false;


                        // The biosensor layout hides ProgramButton, so the plot button container
                        // moves to column 0 and spans all three columns.
                        if (bluetooth[currentDevice].deviceType == 1)
                        {
                            TitleLabel.Text = "BIOSENSOR";
                            BatteryIcon.IsVisible = false;
                            BatteryLabel.IsVisible = false;
                            ProgramButton.IsVisible = false;


                            SetPlotNavigationVisible(true);

                            Grid.SetColumn(PlotButtonContainer, 0);

                            Grid.SetColumnSpan(PlotButtonContainer, 3);


                            HideAllMainPanels();
                            BiosensorControlPanel.IsVisible = true;

                            // panelSelected 1 marks the plot view as selected, so the button
                            // offers "HOME"; any other value makes it offer "PLOT".
                            PlotButton.Text = biosensorVariables[currentDevice].panelSelected == 1 ? "HOME" : "PLOT";


                            SyncBiosensorUiFromState();

                            UpdateLEDs();

                            
                        }
                        else if (bluetooth[currentDevice].deviceType == 0)
                        {
                            var d = flowcontrollerVariables[currentDevice];
                            ProgramButton.IsVisible = true;

                            Grid.SetColumn(PlotButtonContainer, 2);
                            Grid.SetColumnSpan(PlotButtonContainer, 1);
                            SetPlotNavigationVisible(true);

                            HideAllMainPanels();
                            // panelSelected 0 shows the control panel, 1 the plot panel, and any
                            // other value the sequence panel. Whichever navigation button leads to
                            // the visible panel is relabeled "HOME".
                            if (d.panelSelected == 0)
                            {
                                ControlPanel.IsVisible = true;
                                ProgramButton.Text = "SEQUENCE";
                                PlotButton.Text = "PLOT";
                            }
                            else if (d.panelSelected == 1)
                            {
                                PlotPanel.IsVisible = true;
                                ProgramButton.Text = "SEQUENCE";
                                PlotButton.Text = "HOME";
                            }
                            else
                            {
                                SequencePanel.IsVisible = true;
                                ProgramButton.Text = "HOME";
                                PlotButton.Text = "PLOT";
                            }
                        }
                        else if (bluetooth[currentDevice].deviceType == 2)
                        {
                            TitleLabel.Text = "ROCKER";
                            ProgramButton.IsVisible = true;
                            Grid.SetColumn(PlotButtonContainer, 2);
                            Grid.SetColumnSpan(PlotButtonContainer, 1);
                            SetPlotNavigationVisible(false);
                            Grid.SetColumnSpan(ProgramButton, 3);
                            HideAllMainPanels();
                            // The rocker has no plot navigation, so ProgramButton spans three
                            // columns. panelSelected 0 shows control and 2 shows the sequence
                            // panel; any other value leaves both panels hidden.
                            RockerControlPanel.IsVisible = rockerVariables[currentDevice].panelSelected == 0;
                            RockerSequencePanel.IsVisible = rockerVariables[currentDevice].panelSelected == 2;
                            ProgramButton.Text = rockerVariables[currentDevice].panelSelected == 2 ? "HOME" : "SEQUENCE";
                        }
                    });


                    return;
                }

                // Show busy indicator
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The finally block hides the busy indicator and re-enables scanning again,
                    // whatever the outcome.
                    IsBusyIndicator.IsVisible = true;
                    IsBusyIndicator.IsRunning = true;
                    ScanDevicesButton.IsEnabled = false;
                });

                IDevice activeDevice = passedDevice;

                // In Plugin.BLE the first two arguments are autoConnect (off) and
                // forceBleTransport (on).
                var connectParameters = new ConnectParameters(false, true, ConnectionParameterSet.None);

                try
                {
                    // If the adapter already lists this Id as connected, no new connect is issued
                    // and the existing link is reused.
                    var alreadyConnected = _bluetoothAdapter.ConnectedDevices
                        .FirstOrDefault(d => d.Id == targetDeviceId);

                    if (alreadyConnected == null)
                    {
                        await _bluetoothAdapter.ConnectToDeviceAsync(activeDevice, connectParameters);
                    }
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex.Message.Contains("disposed"))
                {


                    // A device object from an older scan can be disposed. In that case the code
                    // reconnects by Id and continues with the freshly returned device. A null
                    // result raises an exception that the outer catch handles.
                    var freshDevice = await _bluetoothAdapter.ConnectToKnownDeviceAsync(
                        targetDeviceId,
                        connectParameters);

                    if (freshDevice == null)
                        throw new Exception("Could not recover the disposed device. Please refresh the scan.");

                    activeDevice = freshDevice;
                }

                // The service with the fixed UUID is preferred, and the first service is the
                // fallback. dcService is null only when the device exposes no services.
                var services = await activeDevice.GetServicesAsync();
                IService dcService = services.FirstOrDefault();
                Guid targetServiceId = Guid.Parse("4fafc201-1fb5-459e-8fcc-c5c9c331914b");
                dcService = services.FirstOrDefault(s => s.Id == targetServiceId) ?? dcService;

                // The slot is marked connected with deviceType -1 before the characteristics are
                // inspected. If no service exists, -1 remains and the UI falls to the generic
                // "DEVICE CONTROLLER" branch.
                bluetooth[deviceIdx].bleName = activeDevice.Name ?? targetName;
                bluetooth[deviceIdx].connectedDevice = activeDevice;
                bluetooth[deviceIdx].bluetoothConnected = true;
                bluetooth[deviceIdx]._dcService = dcService;
                bluetooth[deviceIdx].deviceType = -1;

                if (dcService != null)
                {
                    var characteristics = await dcService.GetCharacteristicsAsync();
                    ICharacteristic selectedChar;

                    Guid flowcontrollerCharId = Guid.Parse("beb5483e-36e1-4688-b7f5-ea07361b26a8");
                    Guid rockerCharId = Guid.Parse("7c3e0b4d-ff84-4650-910c-ad5d7881ca48");
                    Guid biosensorCharId = Guid.Parse("2e7f9a2e-1c77-4f95-a756-54c6d093f515");

                    // Characteristics are tried in a fixed order: flowcontroller (type 0), then
                    // biosensor (type 1), then rocker (type 2). The first match wins and fills the
                    // matching characteristic field.
                    selectedChar = characteristics.FirstOrDefault(c => c.Id == flowcontrollerCharId);
                    if (selectedChar != null)
                    {
                        bluetooth[deviceIdx]._fcCharacteristic = selectedChar;
                        bluetooth[deviceIdx].deviceType = 0;
                    }
                    else
                    {
                        selectedChar = characteristics.FirstOrDefault(c => c.Id == biosensorCharId);
                        if (selectedChar != null)
                        {
                            bluetooth[deviceIdx]._bsCharacteristic = selectedChar;
                            bluetooth[deviceIdx].deviceType = 1;
                            // A 512-byte MTU is requested for the biosensor, and any failure is
                            // ignored. The connection continues with whatever MTU was negotiated.
                            try { await activeDevice.RequestMtuAsync(512); } catch { }

                            // This call is not awaited, so connecting continues while the
                            // notification subscription is set up for the captured slot.
                            SubscribeToBiosensorNotificationsAsync(bluetooth[deviceIdx], deviceIdx);


                        }
                        else
                        {
                            selectedChar = characteristics.FirstOrDefault(c => c.Id == rockerCharId);
                            if (selectedChar != null)
                            {
                                bluetooth[deviceIdx]._rcCharacteristic = selectedChar;
                                bluetooth[deviceIdx].deviceType = 2;
                            }
                        }
                    }

                    // When no known characteristic matches, the first characteristic is treated as
                    // a flowcontroller and deviceType becomes 0. This happens even when the list
                    // is empty, in which case the stored characteristic is null.
                    if (selectedChar == null)
                    {
                        selectedChar = characteristics.FirstOrDefault();
                        bluetooth[deviceIdx]._fcCharacteristic = selectedChar;
                        bluetooth[deviceIdx].deviceType = 0;
                    }
                }

                // Scanning is stopped only after a successful connect, so a failed attempt leaves
                // any running scan alone.
                if (_bluetoothAdapter.IsScanning)
                    await _bluetoothAdapter.StopScanningForDevicesAsync();

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The user switched tabs during the awaits. The slot state is already saved,
                    // and UpdateDeviceTabs restores the connected labels when the user returns to
                    // it.
                    if (deviceIdx != currentDevice) return;
                    // Plots are re-created on each new connection for the current slot.
                    InitializePlots();
                    InitializeBiosensorPlots();

                    labelBLEDeviceConected.IsVisible = true;
                    labelBLEDeviceConected.Text = bluetooth[currentDevice].bleName + " connected";

                    // The slot's scan results are cleared. Because the slot is now connected,
                    // UpdateFoundDevicesList unbinds and hides the list.
                    bluetooth[currentDevice].foundDevices.Clear();
                    UpdateFoundDevicesList();
                    foundBLEDevicesListView.IsVisible = false;

                    ScanDevicesButton.Text = "REFRESH DEVICES";
                    DisconnectDeviceButton.IsVisible = true;
                    Grid.SetColumnSpan(ScanDevicesButton, 1);


                    if (bluetooth[currentDevice].deviceType == 0)
                    {
                        var d = flowcontrollerVariables[currentDevice];


                        // The sequence list is bound to this slot's own step collection, so each
                        // slot keeps its own program.
                        SequenceStepsCollection.ItemsSource = d.SequenceSteps;
                        StartStopSequenceButton.Text = "START SEQUENCE";
                        TitleLabel.Text = "FLOWCONTROLLER";

                        ProgramButton.IsVisible = true;
                        Grid.SetColumn(PlotButtonContainer, 2);
                        Grid.SetColumnSpan(PlotButtonContainer, 1);
                        SetPlotNavigationVisible(true);

                        Grid.SetColumnSpan(ProgramButton, 1);
                        SequenceIndicatorLED.IsVisible = true;
                        SaveDataIndicatorLED.IsVisible = true;
                        SequenceIndicatorLEDName.IsVisible = true;
                        SaveDataIndicatorLEDName.IsVisible = true;

                        HideAllMainPanels();
                        if (d.panelSelected == 0)
                        {
                            ControlPanel.IsVisible = true;
                            ProgramButton.Text = "SEQUENCE";
                            PlotButton.Text = "PLOT";
                        }
                        else if (d.panelSelected == 1)
                        {
                            PlotPanel.IsVisible = true;
                            ProgramButton.Text = "SEQUENCE";
                            PlotButton.Text = "HOME";
                        }
                        else
                        {
                            SequencePanel.IsVisible = true;
                            ProgramButton.Text = "HOME";
                            PlotButton.Text = "PLOT";
                        }

                        // The battery icon and text come from the stored slot state rather than a
                        // fresh reading.
                        BatteryIcon.IsVisible = d.batteryVisible;
                        BatteryLabel.IsVisible = d.batteryVisible;
                        BatteryLabel.Text = d.batteryPercent.ToString() + "%";
                        UpdateLEDs();
                    }
                    else if (bluetooth[currentDevice].deviceType == 1)
                    {
                        TitleLabel.Text = "BIOSENSOR";
                        BatteryIcon.IsVisible = false;
                        BatteryLabel.IsVisible = false;
                        SequenceIndicatorLED.IsVisible = true;
                        SaveDataIndicatorLED.IsVisible = true;
                        SequenceIndicatorLEDName.IsVisible = true;
                        SaveDataIndicatorLEDName.IsVisible = true;

                        ProgramButton.IsVisible = false;

                        SetPlotNavigationVisible(true);

                        Grid.SetColumn(PlotButtonContainer, 0);

                        Grid.SetColumnSpan(PlotButtonContainer, 3);

                        HideAllMainPanels();
                        BiosensorControlPanel.IsVisible = true;
                        PlotButton.Text = biosensorVariables[currentDevice].panelSelected == 1 ? "HOME" : "PLOT";
                        SyncBiosensorUiFromState();


                        UpdateLEDs();



                    }
                    else if (bluetooth[currentDevice].deviceType == 2)
                    {
                        RockerSequenceStepsCollection.ItemsSource = rockerVariables[currentDevice].SequenceSteps;
                        RockerStartStopSequenceButton.Text = "START SEQUENCE";
                        TitleLabel.Text = "ROCKER";

                        BatteryIcon.IsVisible = false;
                        BatteryLabel.IsVisible = false;

                        ProgramButton.IsVisible = true;
                        Grid.SetColumn(PlotButtonContainer, 2);
                        Grid.SetColumnSpan(PlotButtonContainer, 1);
                        SetPlotNavigationVisible(false);

                        Grid.SetColumnSpan(ProgramButton, 3);
                        SequenceIndicatorLED.IsVisible = true;
                        // The rocker hides the save-data LED. UpdateLEDs has no save-data branch
                        // for type 2 either.
                        SaveDataIndicatorLED.IsVisible = false;
                        SequenceIndicatorLEDName.IsVisible = true;
                        SaveDataIndicatorLEDName.IsVisible = false;
                        HideAllMainPanels();
                        if (rockerVariables[currentDevice].panelSelected == 0)
                        {
                            RockerControlPanel.IsVisible = true;
                            ProgramButton.Text = "SEQUENCE";
                        }
                        if (rockerVariables[currentDevice].panelSelected == 2)
                        {
                            RockerSequencePanel.IsVisible = true;
                            ProgramButton.Text = "HOME";
                        }
                        UpdateLEDs();
                    }
                    else
                    {
                        // This branch is reached with deviceType -1, meaning the device exposed no
                        // service. Both LEDs are hidden and no panel is shown.
                        TitleLabel.Text = "DEVICE CONTROLLER";
                        BatteryIcon.IsVisible = false;
                        BatteryLabel.IsVisible = false;
                        ProgramButton.IsVisible = true;
                        SetPlotNavigationVisible(true);
                        Grid.SetColumnSpan(ProgramButton, 1);
                        SequenceIndicatorLED.IsVisible = false;
                        SaveDataIndicatorLED.IsVisible = false;
                        SequenceIndicatorLEDName.IsVisible = false;
                        SaveDataIndicatorLEDName.IsVisible = false;
                    }

                    SyncHistoryBusyIndicatorForCurrentDevice();
                });
            }
            catch (Exception ex)
            {
                // The recovered device is disconnected if one was stored, otherwise passedDevice,
                // and disconnect errors are swallowed. The slot is then marked disconnected with
                // deviceType -1.
                try { await _bluetoothAdapter.DisconnectDeviceAsync(bluetooth[deviceIdx].connectedDevice ?? passedDevice); } catch { }
                bluetooth[deviceIdx].connectedDevice = null;
                bluetooth[deviceIdx].bluetoothConnected = false;
                bluetooth[deviceIdx].deviceType = -1;


                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The alert includes the exception message and is not awaited.
                    DisplayAlert("Error connecting", "Error connecting to BLE device: " + targetName + "\n" + ex.Message, "OK");
                });
            }
            finally
            {
                // This runs on early returns too, so the busy indicator always ends up hidden and
                // scanning is re-enabled.
                _isConnecting = false;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsBusyIndicator.IsRunning = false;
                    IsBusyIndicator.IsVisible = false;
                    ScanDevicesButton.IsEnabled = true;
                });
            }
        }


        /// <summary>
        /// Disconnects the current slot after letting any in-flight communication finish, and shows
        /// a busy state meanwhile. It does nothing when the slot is not connected.
        /// </summary>
        private async void OnDisconnectDevice_Clicked(object sender, EventArgs e)
        {
            if (bluetooth[currentDevice].bluetoothConnected)
            {
                DisconnectDeviceButton.Text = "DISCONNECTING...";
                DisconnectDeviceButton.IsEnabled = false;
                ScanDevicesButton.IsEnabled = false;
                IsBusyIndicator.IsVisible = true;
                IsBusyIndicator.IsRunning = true;

                // The loop polls at most 10 times at 100 ms each, so it waits about one second at
                // most. After that it disconnects even if communication is still flagged.
                int remainingPolls = 10;
                while (bluetooth[currentDevice]._isCommunicating && remainingPolls > 0)
                {
                    await Task.Delay(100);
                    remainingPolls--;
                }

                // Panels are hidden and the title reset before the disconnect await, so the UI
                // stops offering controls at once.
                labelBLEDeviceConected.IsVisible = false;
                HideAllMainPanels();
                TitleLabel.Text = "DEVICE CONTROLLER";


                await DisconnectCurrentDeviceAsync();


                DisconnectDeviceButton.Text = "DISCONNECT";
                DisconnectDeviceButton.IsEnabled = true;
                ScanDevicesButton.IsEnabled = true;
                IsBusyIndicator.IsRunning = false;
                IsBusyIndicator.IsVisible = false;
            }
        }

        /// <summary>
        /// Highlights the tab whose label number equals selectedDevice, sets currentDevice to that
        /// number minus one (tab "2" gives index 1), and restores the slot's connected or scan UI.
        /// Each tab label must hold integer text, because int.Parse throws otherwise.
        /// </summary>
        private void UpdateDeviceTabs()
        {
            foreach (var child in DeviceTabsContainer.Children)
            {

                if (child is Border border)
                {
                    var label = border.Content as Label;
                    if (label != null && int.Parse(label.Text) == selectedDevice)
                    {
                        border.BackgroundColor = Colors.White;
                        label.TextColor = Color.FromArgb("#1A642C");
                        currentDevice = selectedDevice - 1;
                        // The refresh is posted to the main thread and reads currentDevice when it
                        // runs, which is after the assignment above.
                        UpdateFoundDevicesList();

                        if (bluetooth[currentDevice].bluetoothConnected)
                        {
                            labelBLEDeviceConected.IsVisible = true;
                            labelBLEDeviceConected.Text = bluetooth[currentDevice].bleName + " connected";
                            ScanDevicesButton.Text = "REFRESH DEVICES";
                            DisconnectDeviceButton.IsVisible = true;

                            Grid.SetColumnSpan(ScanDevicesButton, 1);

                            foundBLEDevicesListView.IsVisible = false;

                            

                        }
                        else
                        {
                            labelBLEDeviceConected.IsVisible = false;
                            ScanDevicesButton.Text = "SCAN DEVICES";
                            DisconnectDeviceButton.IsVisible = false;

                            // With the disconnect button hidden, the scan button takes both
                            // columns.
                            Grid.SetColumnSpan(ScanDevicesButton, 2);
                            foundBLEDevicesListView.IsVisible = true;

                            

                        }
                    }
                    else
                    {
                        // Every non-selected tab gets the inverted colors, a green background with
                        // white text.
                        border.BackgroundColor = Color.FromArgb("#1A642C");
                        if (label != null)
                        {
                            label.TextColor = Colors.White;
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Shows the current slot's scan results, or hides the list when that slot is connected.
        /// </summary>
        private void UpdateFoundDevicesList()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (bluetooth[currentDevice].bluetoothConnected)
                {
                    foundBLEDevicesListView.ItemsSource = null;
                    foundBLEDevicesListView.IsVisible = false;
                    return;
                }

                // Setting ItemsSource to null first makes the view rebind even when the same
                // collection object is assigned again. The list is visible only when it has at
                // least one entry.
                foundBLEDevicesListView.ItemsSource = null;
                foundBLEDevicesListView.ItemsSource = bluetooth[currentDevice].foundDevices;
                foundBLEDevicesListView.IsVisible = bluetooth[currentDevice].foundDevices.Count > 0;
            });
        }

        /// <summary>
        /// Applies the shared active or inactive styling: green with white text and activeText, or
        /// white with green text and inactiveText. A null button is ignored.
        /// </summary>
        private void UpdateButtonVisual(Button btn, bool active, string activeText, string inactiveText)
        {
            if (btn == null) return;
            btn.BackgroundColor = active ? Color.FromArgb("#1A642C") : Colors.White;
            btn.TextColor = active ? Colors.White : Color.FromArgb("#1A642C");
            btn.Text = active ? activeText : inactiveText;
        }

        /// <summary>
        /// The sequence LED means a running sequence for types 0 and 2, but the on/off state for
        /// the biosensor; it turns red when set and dark otherwise. The save-data LED turns green
        /// from the sd flag, and only types 0 and 1 update it, so other types keep its previous
        /// colors.
        /// </summary>
        private void UpdateLEDs()
        {
            bool sequenceRunning = false;
            if (bluetooth[currentDevice].deviceType == 0) sequenceRunning = flowcontrollerVariables[currentDevice]._isSequenceRunning;
            else if (bluetooth[currentDevice].deviceType == 1) sequenceRunning = biosensorVariables[currentDevice].onOff;
            else if (bluetooth[currentDevice].deviceType == 2) sequenceRunning = rockerVariables[currentDevice]._isSequenceRunning;

            if (sequenceRunning)
            {
                SequenceIndicatorLED.BackgroundColor = Color.FromArgb("#FF0000");
                SequenceIndicatorLED.Stroke = Color.FromArgb("#CC0000");
            }
            else
            {
                SequenceIndicatorLED.BackgroundColor = Color.FromArgb("#2A2A2A");
                SequenceIndicatorLED.Stroke = Color.FromArgb("#1A1A1A");
            }

            if (bluetooth[currentDevice].deviceType == 0)
            {
                if (flowcontrollerVariables[currentDevice].sd)
                {
                    SaveDataIndicatorLED.BackgroundColor = Color.FromArgb("#00FF00");
                    SaveDataIndicatorLED.Stroke = Color.FromArgb("#00CC00");
                }
                else
                {
                    SaveDataIndicatorLED.BackgroundColor = Color.FromArgb("#2A2A2A");
                    SaveDataIndicatorLED.Stroke = Color.FromArgb("#1A1A1A");
                }
            }
            else if (bluetooth[currentDevice].deviceType == 1)
            {
                if (biosensorVariables[currentDevice].sd)
                {
                    SaveDataIndicatorLED.BackgroundColor = Color.FromArgb("#00FF00");
                    SaveDataIndicatorLED.Stroke = Color.FromArgb("#00CC00");
                }
                else
                {
                    SaveDataIndicatorLED.BackgroundColor = Color.FromArgb("#2A2A2A");
                    SaveDataIndicatorLED.Stroke = Color.FromArgb("#1A1A1A");
                }
            }
        }

        /// <summary>
        /// All seven main panels are hidden. Callers then make the single panel they need visible.
        /// </summary>
        private void HideAllMainPanels()
        {
            ControlPanel.IsVisible = false;
            PlotPanel.IsVisible = false;
            SequencePanel.IsVisible = false;
            RockerControlPanel.IsVisible = false;
            RockerSequencePanel.IsVisible = false;
            BiosensorControlPanel.IsVisible = false;
            BiosensorPlotPanel.IsVisible = false;
        }






    }
}
