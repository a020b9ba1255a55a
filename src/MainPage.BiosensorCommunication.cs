using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks; 
#if ANDROID
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Plugin.BLE.Android;
#endif
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
#if ANDROID
using AndroidX.Core.Content;
using AndroidX.Core.App;
using Android;
#endif

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        private string ConvertDisplayStepToDeviceFormat(string displayStep)
        {
            int spaceIdx = displayStep.IndexOf(" (");
            if (spaceIdx > 0)
                displayStep = displayStep.Substring(0, spaceIdx);

            if (displayStep == "Start Device") return "START_DEVICE";
            if (displayStep == "Stop Device") return "STOP_DEVICE";
            if (displayStep == "Purge ON") return "PURGE_ON";
            if (displayStep == "Purge OFF") return "PURGE_OFF";
            if (displayStep == "Datalog START") return "LOGGING_ON";
            if (displayStep == "Datalog STOP") return "LOGGING_OFF";

            if (displayStep.StartsWith("Set Flow Setpoint"))
            {
                var m = Regex.Match(displayStep, @"(\d+(?:\.\d+)?)");
                if (m.Success) return $"FLOW_SP:{m.Groups[1].Value}";
            }

            if (displayStep.StartsWith("Wait"))
            {
                if (displayStep.Contains("h ") || displayStep.Contains("min ") || displayStep.Contains("s"))
                {
                    int hours = 0, minutes = 0, seconds = 0;
                    var hMatch = Regex.Match(displayStep, @"(\d+)h");
                    var mMatch = Regex.Match(displayStep, @"(\d+)min");
                    var sMatch = Regex.Match(displayStep, @"(\d+)s");
                    if (hMatch.Success) int.TryParse(hMatch.Groups[1].Value, out hours);
                    if (mMatch.Success) int.TryParse(mMatch.Groups[1].Value, out minutes);
                    if (sMatch.Success) int.TryParse(sMatch.Groups[1].Value, out seconds);
                    int total = hours * 3600 + minutes * 60 + seconds;
                    return $"WAIT_TIME:{total}";
                }
            }

            if (displayStep.StartsWith("Wait") && displayStep.Contains("μl"))
            {
                var m = Regex.Match(displayStep, @"(\d+(?:\.\d+)?)");
                if (m.Success) return $"WAIT_VOL:{m.Groups[1].Value}";
            }

            if (displayStep.StartsWith("Loop from Step"))
            {
                var m = Regex.Match(displayStep, @"Loop from Step (\d+), (\d+) times");
                if (m.Success) return $"LOOP:{m.Groups[1].Value}:{m.Groups[2].Value}";
            }

            return "";
        }

        public async void BLEBiosensorCommunication(biosensorDataVariables var, bluetoothVariables ble)
        {
            if (ble._isCommunicating) return;
            ble._isCommunicating = true;

            int deviceIdx = Array.IndexOf(biosensorVariables, var);

            try
            {
                if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanRead)
                {
                    var.text = GetTimeNow() + ": No Biosensor characteristic selected.";
                    return;
                }

                var result = await ble._bsCharacteristic.ReadAsync();
                string frame = Encoding.UTF8.GetString(result.data, 0, result.data.Length).Trim();

                if (!string.IsNullOrEmpty(frame))
                    ProcessBiosensorFrame(var, ble, frame, deviceIdx);

                if (var.changedState && ble._bsCharacteristic.CanWrite)
                {
                    string cmd = $"N;{(var.sd ? 1 : 0)};{GetTimeNow()};";
                    try
                    {
                        await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes(cmd));
                        var.changedState = false;
                    }
                    catch { }
                }
            }
            catch
            {
                var.text = GetTimeNow() + ": Error receiving Biosensor BLE data";
            }
            finally
            {
                ble._isCommunicating = false;
            }
        }

        private async Task SendBiosensorCommandImmediateAsync(string rawCommand, bluetoothVariables ble, biosensorDataVariables v)
        {
            if (ble._isCommunicating)
            {
                v.changedState = true;
                return;
            }

            if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanWrite)
                return;

            string cmd = NormalizeBiosensorCommand(rawCommand);
            if (string.IsNullOrEmpty(cmd))
                return;

            ble._isCommunicating = true;
            try
            {
                await ble._bsCharacteristic.WriteAsync(Encoding.UTF8.GetBytes(cmd));
                v.changedState = false;
            }
            catch
            {
                v.changedState = true;
            }
            finally
            {
                ble._isCommunicating = false;
            }
        }

        private async Task SubscribeToBiosensorNotificationsAsync(bluetoothVariables ble, int deviceIdx)
        {
            if (ble._bsCharacteristic == null || !ble._bsCharacteristic.CanUpdate)
                return;

            ble._bsCharacteristic.ValueUpdated += (sender, args) =>
            {
                var data = args.Characteristic.Value;
                string frame = Encoding.UTF8.GetString(data).Trim();
                if (string.IsNullOrEmpty(frame)) return;

                var v = biosensorVariables[deviceIdx];
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ProcessBiosensorFrame(v, ble, frame, deviceIdx);
                });
            };

            await ble._bsCharacteristic.StartUpdatesAsync();
        }

        private void ProcessBiosensorFrame(biosensorDataVariables var, bluetoothVariables ble, string text, int deviceIdx)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (text == var.lastFrame) return;
            var.lastFrame = text;

            var.text = GetTimeNow() + ": " + text;

            var parts = text.Split(';', StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            var receivedAt = DateTime.Now;
            double? receivedTempC = null;

            if (i < parts.Length && parts[i].Length >= 2 && parts[i][0] == 'T')
            {
                char p1 = parts[i][1];
                if (char.IsDigit(p1) || p1 == '-')
                {
                    var.temperatureC = parts[i].Substring(1).Replace('.', ',');
                    if (double.TryParse(parts[i].Substring(1).Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var tempParsed))
                    {
                        receivedTempC = tempParsed;
                    }
                    i++;
                }
            }

            bool receivedSd = var.sd;
            if (i < parts.Length && parts[i].Length == 2 && parts[i][0] == 'D')
            {
                receivedSd = parts[i][1] == '1';
                i++;
            }

            bool receivedMemoryOk = true;
            if (i < parts.Length && parts[i].Length == 2 && parts[i][0] == 'M')
            {
                receivedMemoryOk = parts[i][1] == '1';
                i++;
            }

            var.sdError = !receivedMemoryOk;

            if (var.sdTogglePending)
            {
                if (receivedSd == var.sd)
                    var.sdTogglePending = false;
                else if ((receivedAt - var.sdToggleRequestedAt).TotalSeconds > 8.0)
                    var.sdTogglePending = false;
            }

            if (!var.sdTogglePending)
                var.sd = receivedSd;

            // Heartbeat fields: WA<seconds> and optional WB<seconds>.
            int nextMeasurementSecondsCh1 = -1;
            int nextMeasurementSecondsCh2 = -1;
            if (i < parts.Length && parts[i].StartsWith("WA", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(parts[i].AsSpan(2), out int waSecs))
            {
                nextMeasurementSecondsCh1 = waSecs;
                i++;
            }
            if (i < parts.Length && parts[i].StartsWith("WB", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(parts[i].AsSpan(2), out int wbSecs))
            {
                nextMeasurementSecondsCh2 = wbSecs;
                i++;
            }

            // Up to two measurement blocks; a block containing "CH2" belongs to channel 2.
            var measCh1 = Array.Empty<string>();
            var measCh2 = Array.Empty<string>();
            if (i < parts.Length)
            {
                var blockA = ExtractBiosensorChannelBlock(parts, ref i);
                if (blockA.Any(p => p.Equals("CH2", StringComparison.OrdinalIgnoreCase)))
                    measCh2 = blockA;
                else if (blockA.Length > 0)
                    measCh1 = blockA;

                if (i < parts.Length)
                {
                    var blockB = ExtractBiosensorChannelBlock(parts, ref i);
                    if (blockB.Any(p => p.Equals("CH2", StringComparison.OrdinalIgnoreCase)))
                        measCh2 = blockB;
                    else if (blockB.Length > 0)
                        measCh1 = blockB;
                }
            }

            bool heartbeatCh1Active = nextMeasurementSecondsCh1 >= 0;

            bool heartbeatCh2Active = nextMeasurementSecondsCh2 >= 0;

            // Start is pending until the firmware confirms with the WA/WB signal.
            if (var.channel1StartPending)
            {
                if (heartbeatCh1Active) var.channel1StartPending = false;
                else if ((receivedAt - var.channel1StartRequestedAt).TotalSeconds > 8.0) var.channel1StartPending = false;
            }
            else var.channel1On = heartbeatCh1Active;

            if (var.channel2StartPending)
            {
                if (heartbeatCh2Active) var.channel2StartPending = false;
                else if ((receivedAt - var.channel2StartRequestedAt).TotalSeconds > 8.0) var.channel2StartPending = false;
            }
            else var.channel2On = heartbeatCh2Active;

            var.channel1StopPending = false;
            var.channel2StopPending = false;

            if (var.channel1On && measCh1.Length >= 2)
            {
                string modeCh1 = MapBiosensorModeToApp(measCh1[0]);
                if (!string.IsNullOrEmpty(modeCh1))
                    var.channel1Mode = modeCh1;
                string valueCh1 = BuildBiosensorDisplayValue(measCh1, out string ohmsCh1, out string unitCh1);
                if (!string.IsNullOrEmpty(valueCh1))
                {
                    var.channel1Data = valueCh1;
                    int capturedIdx = deviceIdx;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (capturedIdx != currentDevice) return;
                        if (modeCh1 == "TEER")
                        {
                            BiosensorCh1TeerValueEntry.Text = valueCh1;
                            if (ohmsCh1 != "--")
                            {
                                BiosensorCh1TeerOhmsEntry.Text = ohmsCh1;
                                BiosensorCh1TeerOhmsUnit.Text = unitCh1;
                            }
                        }
                        else
                        {
                            Entry entry = GetChannel1Entry(modeCh1);
                            if (entry != null)
                                entry.Text = valueCh1;
                        }
                    });
                }
            }

            if (var.channel2On && measCh2.Length >= 2)
            {
                string modeCh2 = MapBiosensorModeToApp(measCh2[0]);
                if (!string.IsNullOrEmpty(modeCh2))
                    var.channel2Mode = modeCh2;
                string valueCh2 = BuildBiosensorDisplayValue(measCh2, out string ohmsCh2, out string unitCh2);
                if (!string.IsNullOrEmpty(valueCh2))
                {
                    var.channel2Data = valueCh2;
                    int capturedIdx = deviceIdx;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        if (capturedIdx != currentDevice) return;
                        if (modeCh2 == "TEER")
                        {
                            BiosensorCh2TeerValueEntry.Text = valueCh2;
                            if (ohmsCh2 != "--")
                            {
                                BiosensorCh2TeerOhmsEntry.Text = ohmsCh2;
                                BiosensorCh2TeerOhmsUnit.Text = unitCh2;
                            }
                        }
                        else
                        {
                            Entry entry = GetChannel2Entry(modeCh2);
                            if (entry != null)
                                entry.Text = valueCh2;
                        }
                    });
                }
            }

            if (nextMeasurementSecondsCh1 >= 0)
            {
                int capturedW = nextMeasurementSecondsCh1;
                bool ch1On = var.channel1On;
                int capturedIdx = deviceIdx;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (capturedIdx != currentDevice) return;
                    BiosensorCh1TeerNextLabel.Text = ch1On
                        ? (capturedW > 0 ? $"Next measurement in {capturedW}s" : "Measuring...")
                        : "No experiment running";
                });
            }
            if (nextMeasurementSecondsCh2 >= 0)
            {
                int capturedW = nextMeasurementSecondsCh2;
                bool ch2On = var.channel2On;
                int capturedIdx = deviceIdx;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (capturedIdx != currentDevice) return;
                    BiosensorCh2TeerNextLabel.Text = ch2On
                        ? (capturedW > 0 ? $"Next measurement in {capturedW}s" : "Measuring...")
                        : "No experiment running";
                });
            }

            var.onOff = var.channel1On || var.channel2On;

            bool addedPlotPoint = false;
            if (var.channel1On && measCh1.Length >= 2)
            {
                string displayCh1 = BuildBiosensorDisplayValue(measCh1, out _, out _);
                if (!string.IsNullOrEmpty(displayCh1) &&
                    double.TryParse(displayCh1.Replace(',', '.').Split(' ')[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var plotCh1) &&
                    (double.IsNaN(var.channel1LastPlottedValue) || Math.Abs(plotCh1 - var.channel1LastPlottedValue) > 0.000000001))
                {
                    var.channel1LastPlottedValue = plotCh1;
                    var.Channel1PlotData.Add(new PlotDataPoint { Time = receivedAt, Value = plotCh1 });
                    addedPlotPoint = true;
                    if (var.Channel1PlotData.Count > MaxPlotPoints)
                        var.Channel1PlotData.RemoveAt(0);
                }
            }

            if (var.channel2On && measCh2.Length >= 2)
            {
                string displayCh2 = BuildBiosensorDisplayValue(measCh2, out _, out _);
                if (!string.IsNullOrEmpty(displayCh2) &&
                    double.TryParse(displayCh2.Replace(',', '.').Split(' ')[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var plotCh2) &&
                    (double.IsNaN(var.channel2LastPlottedValue) || Math.Abs(plotCh2 - var.channel2LastPlottedValue) > 0.000000001))
                {
                    var.channel2LastPlottedValue = plotCh2;
                    var.Channel2PlotData.Add(new PlotDataPoint { Time = receivedAt, Value = plotCh2 });
                    addedPlotPoint = true;
                    if (var.Channel2PlotData.Count > MaxPlotPoints)
                        var.Channel2PlotData.RemoveAt(0);
                }
            }

            if (addedPlotPoint)
            {
                double tempValue = double.NaN;
                if (receivedTempC.HasValue)
                    tempValue = receivedTempC.Value;
                else if (!string.IsNullOrWhiteSpace(var.temperatureC) &&
                         double.TryParse(var.temperatureC.Replace(',', '.'), NumberStyles.Float,
                             CultureInfo.InvariantCulture, out var parsedTemp))
                    tempValue = parsedTemp;

                if (!double.IsNaN(tempValue))
                {
                    var.TemperaturePlotData.Add(new PlotDataPoint { Time = receivedAt, Value = tempValue });
                    if (var.TemperaturePlotData.Count > MaxPlotPoints)
                        var.TemperaturePlotData.RemoveAt(0);
                }
            }

            var.outputBuffer.AppendLine(text);
            if (var.outputBuffer.Length > 6000)
                var.outputBuffer.Remove(0, var.outputBuffer.Length - 6000);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (deviceIdx != currentDevice) return;

                labelBLECommunication.Text = var.text;
                BiosensorTemperatureEntry.Text = string.IsNullOrWhiteSpace(var.temperatureC) ? "--" : var.temperatureC;
                UpdateBiosensorSaveDataButtonVisual(var.sd);
                UpdateBiosensorStartButtons();

                _isInitializingBiosensorUi = true;
                if (var.channel1On && !string.IsNullOrEmpty(var.channel1Mode))
                    BiosensorChannel1Picker.SelectedItem = var.channel1Mode;
                if (var.channel2On && !string.IsNullOrEmpty(var.channel2Mode))
                    BiosensorChannel2Picker.SelectedItem = var.channel2Mode;
                _isInitializingBiosensorUi = false;
                UpdateBiosensorModePanels();
                UpdateLEDs();
            });
        }

        private static string[] ExtractBiosensorChannelBlock(string[] tokens, ref int idx)
        {
            if (idx >= tokens.Length)
                return Array.Empty<string>();

            string mode = tokens[idx].Trim();
            if (mode.StartsWith("WA", StringComparison.OrdinalIgnoreCase) ||
                mode.StartsWith("WB", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();

            idx++;
            if (mode == "0")
                return Array.Empty<string>();

            var block = new List<string> { mode };
            while (idx < tokens.Length)
            {
                string t = tokens[idx].Trim();
                if (BiosensorBlockStarters.Contains(t) ||
                    t.StartsWith("WA", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("WB", StringComparison.OrdinalIgnoreCase))
                    break;
                block.Add(t);
                idx++;
            }

            return block.ToArray();
        }

        private void ReadBiosensorUiToState(biosensorDataVariables v)
        {
            ReadChannelUiToState(v, 1);
            ReadChannelUiToState(v, 2);
        }

        private void ReadChannelUiToState(biosensorDataVariables v, int channel)
        {
            string mode = (channel == 1 ? v.channel1Mode : v.channel2Mode) ?? "";
            int intervalHours = 0;
            int intervalMinutes = 0;
            string frequency = "12,5";
            string stopAfter = "-1";

            switch (mode)
            {
                case "TEER":
                    int.TryParse(channel == 1 ? BiosensorCh1TeerIntervalHoursEntry.Text : BiosensorCh2TeerIntervalHoursEntry.Text, out intervalHours);
                    int.TryParse(channel == 1 ? BiosensorCh1TeerIntervalMinutesEntry.Text : BiosensorCh2TeerIntervalMinutesEntry.Text, out intervalMinutes);
                    frequency = channel == 1 ? BiosensorCh1TeerFrequencyEntry.Text : BiosensorCh2TeerFrequencyEntry.Text;
                    if (frequency == null) frequency = "12,5";
                    stopAfter = channel == 1 ? BiosensorCh1TeerStopAfterEntry.Text : BiosensorCh2TeerStopAfterEntry.Text;
                    if (stopAfter == null) stopAfter = "-1";
                    break;
                case "pH":
                    int.TryParse(channel == 1 ? BiosensorCh1PhIntervalHoursEntry.Text : BiosensorCh2PhIntervalHoursEntry.Text, out intervalHours);
                    int.TryParse(channel == 1 ? BiosensorCh1PhIntervalMinutesEntry.Text : BiosensorCh2PhIntervalMinutesEntry.Text, out intervalMinutes);
                    stopAfter = channel == 1 ? BiosensorCh1PhStopAfterEntry.Text : BiosensorCh2PhStopAfterEntry.Text;
                    if (stopAfter == null) stopAfter = "-1";
                    break;
                case "Glucose":
                    int.TryParse(channel == 1 ? BiosensorCh1GlucoseIntervalHoursEntry.Text : BiosensorCh2GlucoseIntervalHoursEntry.Text, out intervalHours);
                    int.TryParse(channel == 1 ? BiosensorCh1GlucoseIntervalMinutesEntry.Text : BiosensorCh2GlucoseIntervalMinutesEntry.Text, out intervalMinutes);
                    stopAfter = channel == 1 ? BiosensorCh1GlucoseStopAfterEntry.Text : BiosensorCh2GlucoseStopAfterEntry.Text;
                    if (stopAfter == null) stopAfter = "-1";
                    break;
                case "Lactate":
                    int.TryParse(channel == 1 ? BiosensorCh1LactateIntervalHoursEntry.Text : BiosensorCh2LactateIntervalHoursEntry.Text, out intervalHours);
                    int.TryParse(channel == 1 ? BiosensorCh1LactateIntervalMinutesEntry.Text : BiosensorCh2LactateIntervalMinutesEntry.Text, out intervalMinutes);
                    stopAfter = channel == 1 ? BiosensorCh1LactateStopAfterEntry.Text : BiosensorCh2LactateStopAfterEntry.Text;
                    if (stopAfter == null) stopAfter = "-1";
                    break;
            }

            if (channel == 1)
            {
                v.channel1IntervalHours = intervalHours;
                v.channel1IntervalMinutes = intervalMinutes;
                v.channel1FrequencyHz = frequency;
                v.channel1StopAfter = stopAfter;
            }
            else
            {
                v.channel2IntervalHours = intervalHours;
                v.channel2IntervalMinutes = intervalMinutes;
                v.channel2FrequencyHz = frequency;
                v.channel2StopAfter = stopAfter;
            }
        }
        private static string MapBiosensorModeToApp(string raw)
        {
            switch (raw.ToUpperInvariant())
            {
                case "TEER": return "TEER";
                case "PH": return "pH";
                case "GLU": return "Glucose";
                case "LAC": return "Lactate";
                default: return "";
            }
        }

        private static string BuildBiosensorDisplayValue(string[] parts, out string teerOhms, out string teerUnit)
        {
            teerOhms = "--";
            teerUnit = "Ω";
            string mode = parts[0].ToUpperInvariant();

            if (mode == "TEER")
            {
                foreach (string p in parts)
                {
                    if (p.StartsWith("ZR", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("ZI", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("ZN", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.StartsWith("Z", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(p.AsSpan(1), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double zOhms))
                    {
                        (teerOhms, teerUnit) = FormatImpedance(zOhms);
                        break;
                    }
                }

                foreach (string p in parts)
                {
                    if (p.StartsWith("ZN", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(p.AsSpan(2), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double cpe))
                        return cpe.ToString("F4", CultureInfo.InvariantCulture).Replace('.', ',');
                }

                foreach (string p in parts)
                {
                    if (p.StartsWith("ZR", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("ZI", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("ZN", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.StartsWith("Z", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(p.AsSpan(1), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double z))
                        return z.ToString("F1", CultureInfo.InvariantCulture).Replace('.', ',');
                }

                return "";
            }

            if (mode == "PH")
            {
                foreach (string p in parts)
                {
                    if (p.StartsWith("E", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(p.AsSpan(1), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double e))
                        return e.ToString("F4", CultureInfo.InvariantCulture).Replace('.', ',') + " V";
                }
                return "";
            }

            foreach (string p in parts)
            {
                if (p.StartsWith("I", StringComparison.OrdinalIgnoreCase) &&
                    double.TryParse(p.AsSpan(1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double ampsBio))
                    return (ampsBio * 1e6).ToString("F3", CultureInfo.InvariantCulture).Replace('.', ',') + " µA";
            }

            return "";
        }

        private static (string value, string unit) FormatImpedance(double ohms)
        {
            if (ohms >= 1e6)
                return ((ohms / 1e6).ToString("F3", CultureInfo.InvariantCulture).Replace('.', ','), "MΩ");
            if (ohms >= 1e3)
                return ((ohms / 1e3).ToString("F3", CultureInfo.InvariantCulture).Replace('.', ','), "kΩ");
            if (ohms >= 1)
                return (ohms.ToString("F3", CultureInfo.InvariantCulture).Replace('.', ','), "Ω");
            if (ohms >= 1e-3)
                return ((ohms * 1e3).ToString("F3", CultureInfo.InvariantCulture).Replace('.', ','), "mΩ");
            return ((ohms * 1e6).ToString("F3", CultureInfo.InvariantCulture).Replace('.', ','), "μΩ");
        }

        private Entry GetChannel1Entry(string mode)
        {
            switch (mode)
            {
                case "TEER": return BiosensorCh1TeerValueEntry;
                case "pH": return BiosensorCh1PhValueEntry;
                case "Glucose": return BiosensorCh1GlucoseValueEntry;
                case "Lactate": return BiosensorCh1LactateValueEntry;
                default: return null;
            }
        }

        private Entry GetChannel2Entry(string mode)
        {
            switch (mode)
            {
                case "TEER": return BiosensorCh2TeerValueEntry;
                case "pH": return BiosensorCh2PhValueEntry;
                case "Glucose": return BiosensorCh2GlucoseValueEntry;
                case "Lactate": return BiosensorCh2LactateValueEntry;
                default: return null;
            }
        }

        private static string NormalizeBiosensorCommand(string cmd)
        {
            cmd = (cmd ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cmd))
                return "";

            if (cmd == "!")
                return cmd;

            if (cmd == "H;" || cmd == "H+;")
                return cmd;

            if (!cmd.EndsWith(";"))
                cmd += ";";

            return cmd;
        }

        private static string NormalizeBiosensorNumber(string value, string fallback = "0")
        {
            string normalized = (value ?? "").Trim().Replace(',', '.');
            if (string.IsNullOrWhiteSpace(normalized))
                return fallback;
            return normalized;
        }

        private static int BuildIntervalSeconds(int hours, int minutes)
        {
            return Math.Max(0, hours) * 3600 + Math.Max(0, minutes) * 60;
        }
    }
}
