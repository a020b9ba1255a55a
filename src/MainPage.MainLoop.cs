using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace FlowController;

#if ANDROID
using Android.Graphics;
using Android.Widget;
#endif

public partial class MainPage : ContentPage
{
    // -----------------------------
    // Plot padding helper for ALL platform sizing
    // -----------------------------
    private ScottPlot.PixelPadding GetPlotPadding()
    {
        var mainDisplayInfo = DeviceDisplay.Current.MainDisplayInfo;

        // Device-independent Pixels
        var diw = mainDisplayInfo.Width / mainDisplayInfo.Density;
        var dih = mainDisplayInfo.Height / mainDisplayInfo.Density;

        // The size thresholds below are physical pixels
        double currentHeight = Math.Max(mainDisplayInfo.Width, mainDisplayInfo.Height);
        double currentWidth = Math.Min(mainDisplayInfo.Width, mainDisplayInfo.Height);
        bool isLandscape = diw > dih;

        // --- ANDROID LOGIC ---
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // Calculate Aspect Ratio (> 1.7 typically means a "Tall/Narrow/Expansive" phone)
            double aspectRatio = currentHeight / currentWidth;

            // Determine if this is a modern "Tall" phone or a Tablet
            bool isTabletOrShortPhone = (DeviceInfo.Idiom == DeviceIdiom.Tablet) || (aspectRatio < 1.7 && currentHeight > 1800);

            // A. TABLET or SQUARISH
            if (isTabletOrShortPhone)
            {
                if (isLandscape) return new ScottPlot.PixelPadding(left: 70, bottom: 580, right: 200, top: 10);
                return new ScottPlot.PixelPadding(left: 70, bottom: 350, right: 200, top: 10);
            }

            // B. MODERN TALL PHONES
            else
            {
                // Scale logic starts around 1920px height
                double t = (Math.Clamp(currentHeight, 1920, 2340) - 1920) / 420.0;

                if (isLandscape)
                {
                    return new ScottPlot.PixelPadding(
                        left: 70,
                        bottom: (int)(980 + (100 * t)),
                        right: (int)(640 + (-50 * t)),
                        top: 10
                    );
                }
                else
                {
                    return new ScottPlot.PixelPadding(
                        left: 70,
                        bottom: 420,
                        right: (int)(640 + (-50 * t)),
                        top: 10
                    );
                }
            }
        }

        // --- WINUI LOGIC ---
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            var density = DeviceDisplay.Current.MainDisplayInfo.Density;
            int left = 70;
            int bottom = 40;
            int right = 60;
            int top = 10;

            if (density >= 1.25 && density < 1.5)
            {
                left = 70;
                bottom = 350;
                right = 120;
                top = 10;
            }
            else if (density >= 1.5)
            {
                left = 105;
                bottom = 160;
                right = 90;
                top = 15;
            }
            return new ScottPlot.PixelPadding(left: left, bottom: bottom, right: right, top: top);
        }

        // --- IOS LOGIC ---
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            // Calculate Aspect Ratio (> 1.7 typically means a "Tall/Narrow/Expansive" phone)
            double aspectRatio = currentHeight / currentWidth;

            // Determine if this is a modern "Tall" phone or a Tablet
            bool isTabletOrShortPhone = (DeviceInfo.Idiom == DeviceIdiom.Tablet) || (aspectRatio < 1.5);

            // A. TABLET or SQUARISH
            if (isTabletOrShortPhone)
            {
                if (isLandscape) return new ScottPlot.PixelPadding(left: 70, bottom: 580, right: 200, top: 10);
                return new ScottPlot.PixelPadding(left: 70, bottom: 350, right: 200, top: 10);
            }

            // B. MODERN TALL PHONES iPhone 11 and above
            if (isLandscape)
            {
                if (currentHeight > 2700 /*iphone 14 pro max*/) return new ScottPlot.PixelPadding(left: 70, bottom: 900, right: 500, top: 10);
                if (currentHeight > 2500 /*iphone 11 pro max*/) return new ScottPlot.PixelPadding(left: 70, bottom: 850, right: 520, top: 10);
                return new ScottPlot.PixelPadding(left: 70, bottom: 750, right: 550, top: 10);
            }

            // B. MODERN TALL PHONES iPhone 11 and above
            if (currentHeight > 2700 /*iphone 14 pro max*/) return new ScottPlot.PixelPadding(left: 70, bottom: 350, right: 500, top: 10);
            if (currentHeight > 2500 /*iphone 11 pro max*/) return new ScottPlot.PixelPadding(left: 70, bottom: 350, right: 520, top: 10);
            return new ScottPlot.PixelPadding(left: 70, bottom: 350, right: 550, top: 10);
        }

        // --- FALLBACK ---
        return new ScottPlot.PixelPadding(70, 10, 70, 10);
    }
    #region panelMainPage


    int selectedDevice = 1;
    int currentDevice = 0;
    int developerTapCount = 0;
    int _selectedSequenceStepIndex = -1;
    private int _selectedRockerSequenceStepIndex = -1;

    private const int MaxAngle = 50;
    private const int MainLoopIntervalMs = 500;
    private const int MaxPlotPoints = 2000;
    private const int RecentBufferSize = 500;
    private const int MaxHistoricalPoints = MaxPlotPoints - RecentBufferSize;

    private bool _isScanning;
    private bool _isConnecting;
    private bool _permissionsChecked;
    private bool _permissionsGranted;
    private bool _userIsEditingFlowSP;
    private bool _userIsEditingVoltage;
    private bool _isInitializingBiosensorUi;
    private bool _biosensorShowTemperature;

    private IBluetoothLE _bluetoothLE;
    private IAdapter _bluetoothAdapter;
    private ScottPlot.Plottables.Crosshair _flowCrosshair;
    private ScottPlot.Plottables.Crosshair _voltageCrosshair;

    #endregion
    public MainPage()
    {
        InitializeComponent();

        _isInitializingBiosensorUi = true;
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        Shell.SetNavBarIsVisible(this, false);

        // Initialize the per-device state
        for (int i = 0; i < numberOfDevices; i++)
        {
            bluetooth[i] = new bluetoothVariables();
            flowcontrollerVariables[i] = new flowcontrollerDataVariables();
            rockerVariables[i] = new rockerDataVariables();
            biosensorVariables[i] = new biosensorDataVariables();
        }

        // Bind Flow step panel to the actual backing variables
        SequenceStepsCollection.ItemsSource = flowcontrollerVariables[currentDevice].SequenceSteps;
        RockerSequenceStepsCollection.ItemsSource = rockerVariables[currentDevice].SequenceSteps;
        BiosensorChannel1Picker.ItemsSource = new List<string> { "", "TEER", "pH", "Glucose", "Lactate" };
        BiosensorChannel2Picker.ItemsSource = new List<string> { "", "TEER", "pH", "Glucose", "Lactate" };
        BiosensorChannel1Picker.SelectedIndex = 0;
        BiosensorChannel2Picker.SelectedIndex = 0;
        _isInitializingBiosensorUi = false;

        // Bluetooth wiring
        try
        {
            _bluetoothLE = CrossBluetoothLE.Current;
            _bluetoothAdapter = CrossBluetoothLE.Current.Adapter;
            _bluetoothAdapter.DeviceDiscovered += OnDeviceDiscovered;
        }
        catch (Exception ex)
        {
            DisplayAlert("Error", $"Bluetooth initialization failed: {ex.Message}", "OK");
        }

        // Periodic BLE/UI loop
        this.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(MainLoopIntervalMs), () =>
        {
            mainLoop();
            return true;
        });
    }

    private void mainLoop()
    {
        if (_isScanning || _isConnecting)
        {
            return;
        }

        for (int i = 0; i < bluetooth.Length; i++)
        {
            if (bluetooth[i].deviceType == 0)
                BLEFCCommunication(flowcontrollerVariables[i], bluetooth[i]);
            else if (bluetooth[i].deviceType == 1)
                BLEBiosensorCommunication(biosensorVariables[i], bluetooth[i]);

            if (bluetooth[i].deviceType == 2)
                BLERockerCommunication(rockerVariables[i], bluetooth[i]);
            if (flowcontrollerVariables[i].batteryVersion == 1) flowcontrollerVariables[i].batteryVisible = true;
            else flowcontrollerVariables[i].batteryVisible = false;
        }

        if (bluetooth[currentDevice].deviceType == 0)
        {
            labelBLECommunication.Text = flowcontrollerVariables[currentDevice].text;
            BatteryIcon.IsVisible = flowcontrollerVariables[currentDevice].batteryVisible;
            BatteryLabel.IsVisible = flowcontrollerVariables[currentDevice].batteryVisible;
            BatteryLabel.Text = flowcontrollerVariables[currentDevice].batteryPercent.ToString() + "%";

        }
        else if (bluetooth[currentDevice].deviceType == 1)
        {
            labelBLECommunication.Text = biosensorVariables[currentDevice].text;
            BatteryIcon.IsVisible = false;
            BatteryLabel.IsVisible = false;
        }
        else if (bluetooth[currentDevice].deviceType == 2)
        {
            labelBLECommunication.Text = rockerVariables[currentDevice].text;
            BatteryIcon.IsVisible = false;
            BatteryLabel.IsVisible = false;
        }
        else
        {
            BatteryIcon.IsVisible = false;
            BatteryLabel.IsVisible = false;
        }

        if (bluetooth[currentDevice].deviceType == 0 &&
            flowcontrollerVariables[currentDevice]._isPlottingViewActive &&
            bluetooth[currentDevice].bluetoothConnected &&
            !flowcontrollerVariables[currentDevice]._isReceivingHistory)
        {
            UpdatePlots();
        }

        if (bluetooth[currentDevice].deviceType == 1 && biosensorVariables[currentDevice].panelSelected == 1)
        {
            UpdateBiosensorPlots();
        }
    }

    private string GetTimeNow()
    {
        DateTime dateTimeNow = DateTime.Now;
        return dateTimeNow.Year.ToString("D4") + dateTimeNow.Month.ToString("D2") + dateTimeNow.Day.ToString("D2") + "_" +
            dateTimeNow.Hour.ToString("D2") + dateTimeNow.Minute.ToString("D2") + dateTimeNow.Second.ToString("D2");
    }


    // ---------- Bluetooth permissions (Android-only runtime request) ----------
    async Task<bool> PermissionsGrantedAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
            return true;

        // Android 11 and lower require location for BLE scanning
        var locStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (locStatus != PermissionStatus.Granted)
        {
            locStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }

        // Android 12+ may require Bluetooth runtime permission
        var version = DeviceInfo.Version.Major;
        if (version >= 12)
        {
            var btStatus = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            if (btStatus != PermissionStatus.Granted)
            {
                btStatus = await Permissions.RequestAsync<Permissions.Bluetooth>();
            }
            return locStatus == PermissionStatus.Granted && btStatus == PermissionStatus.Granted;
        }

        return locStatus == PermissionStatus.Granted;
    }

    async Task<bool> EnsurePermissionsAsync()
    {
        if (_permissionsChecked) return _permissionsGranted;
        _permissionsGranted = await PermissionsGrantedAsync();
        _permissionsChecked = true;
        return _permissionsGranted;
    }

    void Log(string msg)
    {
    }
    bool CanScan()
    {
        if (_bluetoothLE == null || !_bluetoothLE.IsAvailable)
        {
            DisplayAlert("Bluetooth", "Bluetooth is not available on this device.", "OK");
            return false;
        }
        if (!_bluetoothLE.IsOn)
        {
            DisplayAlert("Bluetooth", "Bluetooth is turned off. Please enable it and try again.", "OK");
            return false;
        }
        return true;
    }

    // ---------- Scan ----------
    private static bool IsRelevantDevice(IDevice device)
    {
        var name = device?.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            return false;

        // Skip MAC-like noise: "Bluetooth 24:0A:C4:82:43:4A"
        if (name.StartsWith("Bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            if (MacNameRegex.IsMatch(name))
                return false;
        }

        return true;
    }

    private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
    {
        var name = e.Device.Name ?? "(no name)";
        Log($"Discovered: {name}");

        if (IsRelevantDevice(e.Device) && !bluetooth[currentDevice].foundDevices.Any(d => d.Id == e.Device.Id))
        {
            bluetooth[currentDevice].foundDevices.Add(e.Device);
            Log($"Added device: {name} total now {bluetooth[currentDevice].foundDevices.Count}");

            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateFoundDevicesList();
            });
        }
        else
        {
            Log($"Ignored device (filtered or duplicate): {name}");
        }
    }
    private async Task DisconnectCurrentDeviceAsync()
    {
        if (!bluetooth[currentDevice].bluetoothConnected || bluetooth[currentDevice].connectedDevice == null)
            return;

        try
        {
            var disconnectTask = _bluetoothAdapter.DisconnectDeviceAsync(bluetooth[currentDevice].connectedDevice);
            var timeoutTask = Task.Delay(2000);

            await Task.WhenAny(disconnectTask, timeoutTask);
        }
        catch (Exception)
        {
            // Ignore stale GATT disconnect failures while resetting the UI.
        }

        bluetooth[currentDevice].connectedDevice = null;
        bluetooth[currentDevice].bluetoothConnected = false;
        bluetooth[currentDevice].bleName = " ";
        bluetooth[currentDevice].firstCommunication = true;
        bluetooth[currentDevice].deviceType = -1;
        bluetooth[currentDevice]._fcCharacteristic = null;
        bluetooth[currentDevice]._rcCharacteristic = null;

        flowcontrollerVariables[currentDevice]._isReceivingHistory = false;
        flowcontrollerVariables[currentDevice]._historyRequested = false;

        labelBLEDeviceConected.IsVisible = false;
        foundBLEDevicesListView.IsVisible = true;
        ScanDevicesButton.Text = "SCAN DEVICES";
        DisconnectDeviceButton.IsVisible = false;
        Grid.SetColumnSpan(ScanDevicesButton, 2);

        HideAllMainPanels();
        SequenceIndicatorLED.IsVisible = false;
        SaveDataIndicatorLED.IsVisible = false;
        SequenceIndicatorLEDName.IsVisible = false;
        SaveDataIndicatorLEDName.IsVisible = false;
    }

    private bool IsConnectedAnywhere(Guid deviceId, out int slotIndex)
    {
        for (int i = 0; i < bluetooth.Length; i++)
        {
            var connectedDevice = bluetooth[i].connectedDevice;
            if (bluetooth[i].bluetoothConnected && connectedDevice != null && connectedDevice.Id == deviceId)
            {
                slotIndex = i;
                return true;
            }
        }

        slotIndex = -1;
        return false;
    }

    private void ResetScanUiState()
    {
        _isScanning = false;
        ScanDevicesButton.IsEnabled = true;
        ScanDevicesButton.Text = bluetooth[currentDevice].bluetoothConnected ? "REFRESH DEVICES" : "SCAN DEVICES";
    }
}
