using System.Net.Http.Json;
using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Contracts;

// ─── for file save ───
#if WINDOWS
using WinRT;
using Windows.Storage;
using Windows.Storage.Pickers;
#endif

// ─── ScottPlot.Maui ───
using ScottPlot;
using ScottPlot.Maui;
using Microsoft.Maui.Graphics;
using PixelPadding = ScottPlot.PixelPadding;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
#if WINDOWS
using Windows.UI.Popups;
#endif

// ─── for file output ───
using System;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Controls.Shapes;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Channels;
using ScottPlot.Plottables;
using System.Data;
using System.Net.Http.Headers;



using System.Threading.Tasks;
using System.Net.Sockets;
using System.Data.Common;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using ScottPlot.TickGenerators.TimeUnits;
using Microsoft.Maui.Graphics.Platform;


namespace FlowController;	

/// <summary>
/// =============================================================================
/// MAIN PAGE - FLOW CONTROLLER APPLICATION
/// =============================================================================
/// </summary>
/// 
/// <remarks>
/// <para>This is the primary user interface page for controlling the Flow Controller
/// laboratory instrument. It provides real-time monitoring, control, and visualization
/// of experimental data from connected fluid flow measurement devices.</para>
/// 

/// <para><strong>Core Responsibilities:</strong></para>
/// <list type="bullet">
///   <item><description>Manage multiple communication interfaces (Ethernet, Serial, Bluetooth)</description></item>
///   <item><description>Interface with various measurement devices</description></item>
///   <item><description>Collect, visualize, and export experimental data</description></item>
///   <item><description>Control measurement execution and device settings</description></item>
///   <item><description>Handle data file processing and analysis</description></item>
/// </list>
/// 
/// <para><strong>Data Flow Architecture:</strong></para>
/// <list type="number">
///   <item><description>Device connects via Bluetooth (or other methods, such as, Ethernet or Serial)</description></item>
///   <item><description>Device buffers data periodically during measurement</description></item>
///   <item><description>Application polls device for buffered data bursts</description></item>
///   <item><description>Data parsed and stored in per-device variable structures</description></item>
///   <item><description>Real-time plots updated as new data arrives</description></item>
/// </list>
/// 
/// <para><strong>UI Architecture:</strong></para>
/// <para>Built on .NET MAUI (Multi-platform App UI) ContentPage, using Grid layouts
/// and ScottPlot for data visualization.</para>
/// 
/// </remarks>

public partial class MainPage : ContentPage
{

#region --- Biosensor Single OCP Page ---

private static string BuildBiosensorChannelCommand(biosensorDataVariables v, int channel)
{
    string applicationMode = channel == 1 ? (v.channel1Mode ?? "") : (v.channel2Mode ?? "");
    string channelLabel = channel == 1 ? "CH1" : "CH2";
    int intervalHours = channel == 1 ? v.channel1IntervalHours : v.channel2IntervalHours;
    int intervalMinutes = channel == 1 ? v.channel1IntervalMinutes : v.channel2IntervalMinutes;
    string frequencyHz = channel == 1 ? v.channel1FrequencyHz : v.channel2FrequencyHz;
    string stopAfter = channel == 1 ? v.channel1StopAfter : v.channel2StopAfter;

    int intervalSeconds = BuildIntervalSeconds(intervalHours, intervalMinutes);
    string stopDisplay = string.IsNullOrWhiteSpace(stopAfter) ? "-1" : stopAfter.Trim();
    string freqNorm = NormalizeBiosensorNumber(frequencyHz, "12.5");

    return applicationMode switch
    {
        "TEER" => $"TEER;{channelLabel};{intervalSeconds};{freqNorm};{stopDisplay};",
        "pH" => $"PH;{channelLabel};{intervalSeconds};{stopDisplay};",
        "Glucose" => $"GLU;{channelLabel};{intervalSeconds};{stopDisplay};",
        "Lactate" => $"LAC;{channelLabel};{intervalSeconds};{stopDisplay};",
        _ => ""
    };
}

private void UpdateBiosensorSaveDataButtonVisual(bool isSaving)
{
    BiosensorSdButton.Text = isSaving ? "SAVING DATA..." : "SAVE DATA";
    BiosensorSdButton.BackgroundColor = isSaving ? Color.FromArgb("#1A642C") : Colors.White;
    BiosensorSdButton.TextColor = isSaving ? Colors.White : Color.FromArgb("#1A642C");
}

private void SyncBiosensorUiFromState()
{
    var v = biosensorVariables[currentDevice];

    BiosensorChannel1Picker.SelectedItem = v.channel1Mode;
    BiosensorChannel2Picker.SelectedItem = v.channel2Mode;
    UpdateBiosensorStartButtons();
    UpdateBiosensorSaveDataButtonVisual(v.sd);

    BiosensorTemperatureEntry.Text = string.IsNullOrWhiteSpace(v.temperatureC) ? "--" : v.temperatureC;
    BiosensorRestHoursEntry.Text = v.restHours.ToString();
    BiosensorRestMinutesEntry.Text = v.restMinutes.ToString();
    BiosensorRestSecondsEntry.Text = v.restSeconds.ToString();

    BiosensorCh1TeerValueEntry.Text = v.channel1Data;
    BiosensorCh1PhValueEntry.Text = v.channel1Data;
    BiosensorCh1GlucoseValueEntry.Text = v.channel1Data;
    BiosensorCh1LactateValueEntry.Text = v.channel1Data;
    BiosensorCh1TeerIntervalHoursEntry.Text = v.channel1IntervalHours.ToString();
    BiosensorCh1TeerIntervalMinutesEntry.Text = v.channel1IntervalMinutes.ToString();
    BiosensorCh1TeerFrequencyEntry.Text = v.channel1FrequencyHz;
    BiosensorCh1TeerStopAfterEntry.Text = v.channel1StopAfter;
    BiosensorCh1PhIntervalHoursEntry.Text = v.channel1IntervalHours.ToString();
    BiosensorCh1PhIntervalMinutesEntry.Text = v.channel1IntervalMinutes.ToString();
    BiosensorCh1PhStopAfterEntry.Text = v.channel1StopAfter;
    BiosensorCh1GlucoseIntervalHoursEntry.Text = v.channel1IntervalHours.ToString();
    BiosensorCh1GlucoseIntervalMinutesEntry.Text = v.channel1IntervalMinutes.ToString();
    BiosensorCh1GlucoseStopAfterEntry.Text = v.channel1StopAfter;
    BiosensorCh1LactateIntervalHoursEntry.Text = v.channel1IntervalHours.ToString();
    BiosensorCh1LactateIntervalMinutesEntry.Text = v.channel1IntervalMinutes.ToString();
    BiosensorCh1LactateStopAfterEntry.Text = v.channel1StopAfter;

    BiosensorCh2TeerValueEntry.Text = v.channel2Data;
    BiosensorCh2PhValueEntry.Text = v.channel2Data;
    BiosensorCh2GlucoseValueEntry.Text = v.channel2Data;
    BiosensorCh2LactateValueEntry.Text = v.channel2Data;
    BiosensorCh2TeerIntervalHoursEntry.Text = v.channel2IntervalHours.ToString();
    BiosensorCh2TeerIntervalMinutesEntry.Text = v.channel2IntervalMinutes.ToString();
    BiosensorCh2TeerFrequencyEntry.Text = v.channel2FrequencyHz;
    BiosensorCh2TeerStopAfterEntry.Text = v.channel2StopAfter;
    BiosensorCh2PhIntervalHoursEntry.Text = v.channel2IntervalHours.ToString();
    BiosensorCh2PhIntervalMinutesEntry.Text = v.channel2IntervalMinutes.ToString();
    BiosensorCh2PhStopAfterEntry.Text = v.channel2StopAfter;
    BiosensorCh2GlucoseIntervalHoursEntry.Text = v.channel2IntervalHours.ToString();
    BiosensorCh2GlucoseIntervalMinutesEntry.Text = v.channel2IntervalMinutes.ToString();
    BiosensorCh2GlucoseStopAfterEntry.Text = v.channel2StopAfter;
    BiosensorCh2LactateIntervalHoursEntry.Text = v.channel2IntervalHours.ToString();
    BiosensorCh2LactateIntervalMinutesEntry.Text = v.channel2IntervalMinutes.ToString();
    BiosensorCh2LactateStopAfterEntry.Text = v.channel2StopAfter;

    UpdateBiosensorModePanels();
}

private async Task<bool> StartBiosensorAsync(int deviceIndex, int channel = 0) // 0: both, 1: channel1, 2: channel2
{
    var v = biosensorVariables[deviceIndex];
    var ble = bluetooth[deviceIndex];

    if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanWrite)
        return false;

    for (int i = 0; i < 6 && ble._isCommunicating; i++)
        await Task.Delay(100);

    if (ble._isCommunicating)
        return false;

    bool sentCh1 = false;
    bool sentCh2 = false;

    ble._isCommunicating = true;
    try
    {
        if (channel == 0 || channel == 1)
        {
            var ch1 = BuildBiosensorChannelCommand(v, 1);
            if (!string.IsNullOrWhiteSpace(ch1))
            {
                var cmd1 = NormalizeBiosensorCommand(ch1);
                await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes(cmd1));
                v.channel1Command = ch1;
                sentCh1 = true;
                v.text = $"{GetTimeNow()}: TX → {cmd1}";
                MainThread.BeginInvokeOnMainThread(() => { if (deviceIndex == currentDevice) labelBLECommunication.Text = v.text; });
                await Task.Delay(120);
            }
        }

        if (channel == 0 || channel == 2)
        {
            var ch2 = BuildBiosensorChannelCommand(v, 2);
            if (!string.IsNullOrWhiteSpace(ch2))
            {
                var cmd2 = NormalizeBiosensorCommand(ch2);
                await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes(cmd2));
                v.channel2Command = ch2;
                sentCh2 = true;
                v.text = $"{GetTimeNow()}: TX → {cmd2}";
                MainThread.BeginInvokeOnMainThread(() => { if (deviceIndex == currentDevice) labelBLECommunication.Text = v.text; });
                await Task.Delay(120);
            }
        }

        if (!sentCh1 && !sentCh2)
            return false;
    }
    finally
    {
        ble._isCommunicating = false;
    }

    if (sentCh1) v.channel1On = true;
    if (sentCh2) v.channel2On = true;
    v.onOff = v.channel1On || v.channel2On;
    return true;
}

private async Task StopBiosensorAsync(int deviceIndex)
{
    var v = biosensorVariables[deviceIndex];
    var ble = bluetooth[deviceIndex];

    if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanWrite)
        return;

    int stopCount = (v.channel1On ? 1 : 0) + (v.channel2On ? 1 : 0);
    if (stopCount == 0 && v.onOff) stopCount = 1; // fallback: if flags weren't set but device is running

    for (int i = 0; i < stopCount; i++)
    {
        await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes("!"));
        if (i < stopCount - 1)
            await Task.Delay(80);
    }

    v.channel1On = false;
    v.channel2On = false;
    v.onOff = false;
    v.channel1LastPlottedValue = double.NaN;
    v.channel2LastPlottedValue = double.NaN;
}

private void UpdateBiosensorModePanels()
{
    var ch1Mode = BiosensorChannel1Picker.SelectedItem?.ToString() ?? "";
    BiosensorCh1TeerPanel.IsVisible = ch1Mode == "TEER";
    BiosensorCh1PhPanel.IsVisible = ch1Mode == "pH";
    BiosensorCh1GlucosePanel.IsVisible = ch1Mode == "Glucose";
    BiosensorCh1LactatePanel.IsVisible = ch1Mode == "Lactate";

    var ch2Mode = BiosensorChannel2Picker.SelectedItem?.ToString() ?? "";
    BiosensorCh2TeerPanel.IsVisible = ch2Mode == "TEER";
    BiosensorCh2PhPanel.IsVisible = ch2Mode == "pH";
    BiosensorCh2GlucosePanel.IsVisible = ch2Mode == "Glucose";
    BiosensorCh2LactatePanel.IsVisible = ch2Mode == "Lactate";

}

private void UpdateBiosensorStartButtons()
{
    var v = biosensorVariables[currentDevice];
    UpdateToggleButtonVisual(BiosensorSendButton, v.onOff, "STOP", "START");
    UpdateToggleButtonVisual(BiosensorStartChannel1Button, v.channel1On, "STOP CHANNEL 1", "START CHANNEL 1");
    UpdateToggleButtonVisual(BiosensorStartChannel2Button, v.channel2On, "STOP CHANNEL 2", "START CHANNEL 2");
}

private void UpdateToggleButtonVisual(Button btn, bool isOn, string onText, string offText)
{
    btn.Text = isOn ? onText : offText;
    btn.BackgroundColor = isOn ? Color.FromArgb("#1A642C") : Colors.White;
    btn.TextColor = isOn ? Colors.White : Color.FromArgb("#1A642C");
}

private async Task RestartRemainingBiosensorChannelAsync(int deviceIndex, int remainingChannel)
{
    var v = biosensorVariables[deviceIndex];
    var ble = bluetooth[deviceIndex];
    if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanWrite)
        return;

    string cmd = BuildBiosensorChannelCommand(v, remainingChannel);
    if (string.IsNullOrWhiteSpace(cmd))
    {
        if (remainingChannel == 1) v.channel1On = false;
        else v.channel2On = false;
        v.onOff = v.channel1On || v.channel2On;
        return;
    }

    await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes(NormalizeBiosensorCommand(cmd)));
    if (remainingChannel == 1)
    {
        v.channel1Command = cmd;
        v.channel1On = true;
    }
    else
    {
        v.channel2Command = cmd;
        v.channel2On = true;
    }
    v.onOff = v.channel1On || v.channel2On;
}

private async Task StopBiosensorChannelAsync(int deviceIndex, int channel)
{
    var v = biosensorVariables[deviceIndex];
    var ble = bluetooth[deviceIndex];
    if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanWrite)
        return;

    bool otherActive = channel == 1 ? v.channel2On : v.channel1On;

    await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes("!"));
    if (channel == 1) v.channel1On = false;
    else v.channel2On = false;

    if (otherActive)
    {
        await Task.Delay(120);
        await RestartRemainingBiosensorChannelAsync(deviceIndex, channel == 1 ? 2 : 1);
    }

    v.onOff = v.channel1On || v.channel2On;
    if (channel == 1)
        v.channel1LastPlottedValue = double.NaN;
    else
        v.channel2LastPlottedValue = double.NaN;
}

private void InitializeBiosensorPlots()
{
    var v = biosensorVariables[currentDevice];
    v._ch1AutoScale = true;
    v._ch2AutoScale = true;
    v._ch1HasStoredLimits = false;
    v._ch2HasStoredLimits = false;
    v._plotT0 = DateTime.Now;

    PixelPadding padding = GetPlotPadding();
    BiosensorCh1PlotView.Plot.Clear();
    BiosensorCh1PlotView.Plot.XLabel("Time (s)");
    BiosensorCh1PlotView.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#304030");
    BiosensorCh1PlotView.Plot.Layout.Fixed(padding);

    BiosensorCh2PlotView.Plot.Clear();
    BiosensorCh2PlotView.Plot.XLabel("Time (s)");
    BiosensorCh2PlotView.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#304030");
    BiosensorCh2PlotView.Plot.Layout.Fixed(padding);


    ScottPlot.Color basicColor = ScottPlot.Color.FromHex("#111111");
    ScottPlot.Color zoomRectColor = ScottPlot.Color.FromHex("#D868BD");
    if (DeviceInfo.Platform == DevicePlatform.WinUI)
    {
        ConfigurePlotForRectangleZoom(BiosensorCh1PlotView);
        ConfigurePlotForRectangleZoom(BiosensorCh2PlotView);
        if (BiosensorCh1PlotView.Plot.ZoomRectangle is ScottPlot.Plottables.ZoomRectangle z1)
        {
            z1.LineStyle.Color = zoomRectColor;
            z1.LineStyle.Width = 2;
            SetZoomRectangleFillColor(z1, zoomRectColor.WithAlpha((byte)50));
        }
        if (BiosensorCh2PlotView.Plot.ZoomRectangle is ScottPlot.Plottables.ZoomRectangle z2)
        {
            z2.LineStyle.Color = zoomRectColor;
            z2.LineStyle.Width = 2;
            SetZoomRectangleFillColor(z2, zoomRectColor.WithAlpha((byte)50));
        }
    }
    else
    {
        try { BiosensorCh1PlotView.UserInputProcessor.IsEnabled = false; } catch { }
        try { BiosensorCh2PlotView.UserInputProcessor.IsEnabled = false; } catch { }
    }

    UpdateZoomButtonVisual(ResetBiosensorCh1ZoomButton, isAutoScale: true);
    UpdateZoomButtonVisual(ResetBiosensorCh2ZoomButton, isAutoScale: true);

    foreach (MauiPlot? plot in new[] { BiosensorCh1PlotView, BiosensorCh2PlotView })
    {
        if (plot == null) continue;
        plot.Plot.Layout.Fixed(padding);
        plot.Plot.Axes.Left.Label.ForeColor = basicColor;
        plot.Plot.Axes.Left.TickLabelStyle.ForeColor = basicColor;
        plot.Plot.Axes.Left.FrameLineStyle.Color = basicColor;
        plot.Plot.Axes.Left.MajorTickStyle.Color = basicColor;
        plot.Plot.Axes.Left.MinorTickStyle.Color = basicColor;

        plot.Plot.Axes.Bottom.Label.ForeColor = basicColor;
        plot.Plot.Axes.Bottom.TickLabelStyle.ForeColor = basicColor;
        plot.Plot.Axes.Bottom.FrameLineStyle.Color = basicColor;
        plot.Plot.Axes.Bottom.MajorTickStyle.Color = basicColor;
        plot.Plot.Axes.Bottom.MinorTickStyle.Color = basicColor;

        plot.Plot.Axes.Right.IsVisible = true;
        plot.Plot.Axes.Right.FrameLineStyle.Color = basicColor;
        if (_biosensorShowTemperature)
        {
            plot.Plot.Axes.Right.MajorTickStyle.Color = basicColor;
            plot.Plot.Axes.Right.MinorTickStyle.Color = basicColor;
            plot.Plot.Axes.Right.TickLabelStyle.ForeColor = basicColor;
            plot.Plot.Axes.Right.Label.Text = "Temperature (°C)";
            plot.Plot.Axes.Right.Label.ForeColor = zoomRectColor;
            plot.Plot.Axes.Right.MaximumSize = float.PositiveInfinity;
        }
        else
        {
            plot.Plot.Axes.Right.MajorTickStyle.Color = ScottPlot.Colors.Transparent;
            plot.Plot.Axes.Right.MinorTickStyle.Color = ScottPlot.Colors.Transparent;
            plot.Plot.Axes.Right.TickLabelStyle.ForeColor = ScottPlot.Colors.Transparent;
            plot.Plot.Axes.Right.Label.Text = "";
            plot.Plot.Axes.Right.MaximumSize = 40 * (float)DeviceDisplay.Current.MainDisplayInfo.Density;
        }
        plot.Refresh();
    }
}

#endregion  // Section: Biosensor Single OCP Page 


}  // End of MainPage : ContentPage
