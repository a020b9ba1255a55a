using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

using Microsoft.Maui.Controls.Shapes;

using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

using ScottPlot;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Performs BLE communication with the flow controller hardware. This routine
        /// reads indicator values(voltage, flow, battery level, battery voltage, operating state, regulation state)
        /// from the microcontroller and writes back the desired operating state(started / stopped,
        /// regulation on / off, setpoint value, purge on / off, file save on / off).
        /// 
        /// The routine uses flags for synchronization between BLE transmissions, ensuring that
        /// display updates and data reads on the main thread never occur while new data frames are being received,
        /// and that data is only written back when the device is not occupied with incoming transmissions.
        /// The synchronization flags also prevent the simultaneous execution of multiple instances of this routine 
        /// (in separate asynchronous threads), which could occur if BLE communication is accidentally enabled multiple times.
        /// </summary>
        public async void BLEFCCommunication(flowcontrollerDataVariables var, bluetoothVariables ble)
        {
            // SYNCHRONIZATION FLAG 1: If already processing a Bluetooth transaction, abort this cycle to prevent multiple overlapping calls
            if (ble._isCommunicating)
            {
                // The overlapping call is dropped, not queued. This return sits before the try, so
                // it does not clear the flag owned by the running call.
                return;
            }

            // SYNCHRONIZATION FLAG 2: Lock the device so other background asynchronous processes cannot write over the Bluetooth characteristic
            ble._isCommunicating = true;

            // Every early return inside this try (empty frame, sequence frame) still passes
            // through finally, so _isCommunicating is always released once the flag has been set.
            try
            {
                if (ble._fcCharacteristic != null)
                {
                    if (ble._fcCharacteristic.CanRead)
                    {
                        // Determine current device index first
                        int deviceIdx = Array.IndexOf(flowcontrollerVariables, var);

                        // 1. READ actions
                        var result = await ble._fcCharacteristic.ReadAsync();
                        // Trim removes surrounding whitespace, including trailing CR/LF. The split
                        // below handles separators between frames.
                        string receivedText = Encoding.UTF8.GetString(result.data, 0, result.data.Length).Trim();

                        // --- SPLIT COMBINED FRAMES: Split on both carriage return (\r) and line feed (\n) ---
                        string[] rawLines = receivedText.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        // Nothing but line breaks or whitespace was received. The finally block
                        // still releases the flag.
                        if (rawLines.Length == 0) return;

                        // --- 1.1 SEQUENCE FRAME (S|) ---
                        if (rawLines[0].StartsWith("S|"))
                        {
                            // Only the first line is processed. Any further frames in the same
                            // read are ignored for this cycle.
                            string csv = rawLines[0].Substring(2);
                            // Clearing sendXEQ stops the XEQ; request from repeating. It is set
                            // again only by the recovery branch when a status packet reports a
                            // saved sequence the app does not think is running.
                            var.sendXEQ = false;
                            await ProcessReceivedSequenceAsync(var, csv);
 
                            // =========================================================
                            // SAFETY NET: If BLE handshake is dropped, recover downloaded sequence
                            // =========================================================
                            if (!var._isSequenceRunning)
                            {
                                // Marks the downloaded sequence as running even if the device's
                                // running status was missed.
                                var._isSequenceRunning = true;

                                // Update UI buttons safely on the main thread
                                if (deviceIdx == currentDevice)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        StartStopSequenceButton.Text = "STOP SEQUENCE";
                                        UpdateLEDs();
                                    });
                                }
                            }
                            // =========================================================

                            var.text = GetTimeNow() + ": Sequence received";
                            // Returning here skips status parsing, plot sampling and the pending
                            // $N; write for this cycle. changedState stays set, so that write goes
                            // out on a later status cycle.
                            return;
                        }

                        // --- 1.2 STATUS PACKET (Separated by ';') ---
                        string[] tokens = rawLines[0].Split(';', StringSplitOptions.RemoveEmptyEntries);

                        bool hasSequenceSaved = false;

                        // Local variables to capture telemetry inside the background thread
                        int currentExecutionStep = -1;
                        string executionProgress = "";
                        double waitTimeRemaining = 0.0;
                        double waitVolumeAccumulated = 0.0;
                        int loopProgress = 0; // Local capture for loop counter

                        foreach (string v in tokens)
                        {
                            // TryParse writes 0 into the target field when the text does not
                            // parse, so a malformed V, F, Z, B or K token zeroes the stored value
                            // rather than keeping the previous one. Only the first character of a
                            // token is checked, and the first matching branch wins.
                            if (v.StartsWith("V")) double.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out var.voltage);
                            else if (v.StartsWith("F")) double.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out var.flow);
                            else if (v.StartsWith("Z")) double.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out var.batteryVoltage);
                            else if (v.StartsWith("B")) int.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out var.batteryPercent);
                            else if (v.StartsWith("K")) int.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out var.batteryVersion);

                            else if (v.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                            {
                                // While a local change is waiting to be sent (changedState),
                                // device-reported control states are not applied, so the user's
                                // pending edit is not overwritten before it reaches the device.
                                if (!var.changedState)
                                    var.onOff = v.Substring(1) == "1";
                            }
                            else if (v.StartsWith("A", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!var.changedState)
                                    var.autoManual = v.Substring(1) == "1";
                            }
                            else if (v.StartsWith("S", StringComparison.OrdinalIgnoreCase))
                            {
                                // The setpoint is stored with a comma decimal separator, e.g.
                                // "S12.5" becomes "12,5". This string is sent back unchanged in
                                // the $N; frame. A bare "S" gives an empty string.
                                if (!var.changedState)
                                    var.flowSPStr = v.Length > 1 ? v.Substring(1).Trim().Replace('.', ',') : string.Empty;
                            }
                            else if (v.StartsWith("D", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!var.changedState)
                                    var.sd = v.Substring(1) == "1";
                            }
                            else if (v.StartsWith("H", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!var.changedState)
                                    var.purge = v.Substring(1) == "1";
                            }
                            else if (v.StartsWith("Q"))
                            {
                                // A status packet without a Q token leaves this false, which the
                                // mirror logic below treats as "no sequence on the device" and
                                // resets a running sequence. Only the exact value "1" counts as
                                // saved.
                                hasSequenceSaved = v.Substring(1) == "1";
                            }
                            else if (v.StartsWith("E"))
                            {
                                string valE = v.Substring(1); // e.g., "5/5" or "0/0"
                                int slashIdx = valE.IndexOf('/');
                                // Requires at least one digit before the slash, so "/5" is
                                // ignored. Example "3/5": the device counts steps from 1, so
                                // curStep 3 becomes currentExecutionStep 2 (zero-based) and
                                // executionProgress "5". A current step of 0 gives -1, which skips
                                // the visual update below.
                                if (slashIdx > 0 &&
                                    int.TryParse(valE.Substring(0, slashIdx), out int curStep) &&
                                    int.TryParse(valE.Substring(slashIdx + 1), out int ttlStep))
                                {
                                    // =========================================================
                                    // $E; reports the stored step count (device has a sequence if > 0)
                                    // =========================================================
                                    var.deviceHasSequence = ttlStep > 0;
                                    // Stored even when 0, so a device reporting no steps also
                                    // resets the expected count.
                                    var._expectedSequenceSteps = ttlStep;

                                    if (ttlStep > 0) // Sequence is actively running/executing
                                    {
                                        currentExecutionStep = curStep - 1;
                                        executionProgress = ttlStep.ToString();
                                    }
                                }
                            }
                            else if (v.StartsWith("L")) // Loop telemetry
                            {
                                _ = int.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out loopProgress);
                            }
                            else if (v.StartsWith("W"))
                            {
                                _ = double.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out waitTimeRemaining);
                            }
                            else if (v.StartsWith("M"))
                            {
                                _ = double.TryParse(v.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out waitVolumeAccumulated);
                            }
                            // === RECEIVE SD CARD RESPONSE PACKET ($RX;) ===
                            else if (v.StartsWith("R", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!var.changedState)
                                    var.sdError = v.Substring(1) == "1";
                            }

                            // Runs once per token, not once after the loop. ToString uses the
                            // current culture, unlike the invariant parsing above, so the text may
                            // use a comma decimal separator.
                            if (!var.changedState)
                                var.voltageStr = var.voltage.ToString();
                        }

                        // =========================================================
                        // MIRROR & RECOVERY LOGIC: Sync Start/Stop button with the firmware's status packet
                        // =========================================================
                        if (hasSequenceSaved && !var._isSequenceRunning)
                        {
                            // Physical device has a sequence running, but C# flag is false
                            var._isSequenceRunning = true;

                            // Update UI buttons safely on the main thread
                            if (deviceIdx == currentDevice)
                            {
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    StartStopSequenceButton.Text = "STOP SEQUENCE";
                                    UpdateLEDs();
                                });
                            }

                            // With hasSequenceSaved true, this makes the handshake retry below
                            // send XEQ; in this same cycle. It keeps sending on each status cycle
                            // until an S| frame arrives and clears the flag.
                            var.sendXEQ = true;
                        }
                        else if (!hasSequenceSaved && var._isSequenceRunning)
                        {
                            // Physical device has NO sequence, but C# flag is still true -> Force reset
                            var._isSequenceRunning = false;
                            // -1 marks that no step is current.
                            var._currentSequenceStep = -1;

                            // Step texts are cleaned for every device, since the step list belongs
                            // to this device. Only the button and LEDs are limited to the
                            // displayed one. Example: "► Wait 10 s (4)" becomes "Wait 10 s".
                            // parenIdx must be above 0, so text that starts with " (" is kept.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                for (int i = 0; i < var.SequenceSteps.Count; i++)
                                {
                                    var step = var.SequenceSteps[i];
                                    string clean = step.BaseText;
                                    clean = clean.StartsWith("► ") ? clean.Substring(2) :
                                            clean.StartsWith("  ") ? clean.Substring(2) : clean;
                                    int parenIdx = clean.IndexOf(" (");
                                    if (parenIdx > 0) clean = clean.Substring(0, parenIdx);
                                    step.BaseText = clean;
                                    step.Progress = "";
                                }

                                // Clearing the cached visual state makes the next execution update
                                // redraw every step instead of comparing against stale entries.
                                var._lastStepVisualState.Clear();

                                if (deviceIdx == currentDevice)
                                {
                                    StartStopSequenceButton.Text = "START SEQUENCE";
                                    UpdateLEDs();
                                }
                            });
                        }

                        // =========================================================
                        // Safety Handshake Retry
                        // =========================================================
                        // After processing the status line, if a sequence is saved, request it!
                        if (hasSequenceSaved && var.sendXEQ)
                        {
                            try
                            {
                                // Settle window — let the device finish its own protocol turnaround before we transmit
                                await Task.Delay(MainLoopIntervalMs);
                                byte[] frameBytes = Encoding.UTF8.GetBytes("XEQ;");
                                await ble._fcCharacteristic.WriteAsync(frameBytes);
                            }
                            catch (Exception) { /* Silently ignore single failed BLE write attempts */ }
                        }

                        // NOW Main Thread can safely read the variables for visual UI updates
                        if (hasSequenceSaved && currentExecutionStep >= 0)
                        {
                            // === DEFERRED EXECUTION UPDATE LOGIC ===
                            if (var.SequenceSteps.Count == 0)
                            {
                                // Data arrived, but file list is empty (downloading). Pend it!
                                ble.pendingExecutionStep = currentExecutionStep;
                                // Parked because there are no step rows to highlight yet. The next
                                // packet that arrives after the list has filled replays it.
                                ble.pendingExecutionProgress = executionProgress;
                            }
                            else if (ble.pendingExecutionStep >= 0)
                            {
                                // === DOWNLOAD JUST FINISHED: Replay the missed visual execution update ===
                                string pWait = "";
                                // Priority is remaining wait time, then accumulated volume, then
                                // loop count. Time is truncated to whole seconds (12.8 gives
                                // "12"). Volume keeps one decimal, invariant culture (2.47 gives
                                // "2.5").
                                if (waitTimeRemaining > 0) pWait = ((int)waitTimeRemaining).ToString();
                                else if (waitVolumeAccumulated > 0) pWait = waitVolumeAccumulated.ToString("F1", CultureInfo.InvariantCulture);
                                else if (loopProgress > 0) pWait = loopProgress.ToString();

                                UpdateSequenceExecutionVisual(var, currentExecutionStep, pWait, loopProgress);
                                // The replay uses this packet's step, not the stored
                                // pendingExecutionStep. The stored values only signal that an
                                // update was missed while the list was empty.
                                ble.pendingExecutionStep = -1; // Reset pending queue
                                ble.pendingExecutionProgress = "";
                            }
                            else if (!hasSequenceSaved && var._isSequenceRunning && var._sequenceCancellationToken == null)
                            {
                                // === FORCED STOP HANDLING via handshake status toggle ===
                                var._isSequenceRunning = false;

                                if (deviceIdx == currentDevice)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        StartStopSequenceButton.Text = "START SEQUENCE";
                                        UpdateLEDs(); // Resets both Sequencer panel and FC Button LEDs instantly

                                        // Clear the highlight arrows and live progress texts
                                        for (int i = 0; i < var.SequenceSteps.Count; i++)
                                        {
                                            var step = var.SequenceSteps[i];
                                            string clean = step.BaseText;
                                            clean = clean.StartsWith("► ") ? clean.Substring(2) :
                                                    clean.StartsWith("  ") ? clean.Substring(2) : clean;
                                            int parenIdx = clean.IndexOf(" (");
                                            if (parenIdx > 0) clean = clean.Substring(0, parenIdx);
                                            step.BaseText = clean;
                                            step.Progress = "";
                                        }
                                    });
                                }
                            }
                            else
                            {
                                // === LIVE UPDATE: Active sequence transaction in progress ===
                                string pWait = "";
                                if (waitTimeRemaining > 0) pWait = ((int)waitTimeRemaining).ToString();
                                else if (waitVolumeAccumulated > 0) pWait = waitVolumeAccumulated.ToString("F1", CultureInfo.InvariantCulture);
                                else if (loopProgress > 0) pWait = loopProgress.ToString();

                                UpdateSequenceExecutionVisual(var, currentExecutionStep, pWait, loopProgress);
                            }
                        }

                        // --- SYNCHRONIZED TIMESTAMP UPDATE + SAMPLING GATE ---
                        if (!var._isDownloadingViaWifi)
                        {
                            // Taken before dispatching, so flow and voltage points share the time
                            // of receipt rather than the time the main thread gets to them.
                            DateTime now = DateTime.Now;

                            // --- SAMPLING INTERVAL CONTROL ---
                            // Decimate the real-time stream by half for display
                            // to prevent main thread dispatcher queue saturation and progressive UI slowdowns.
                            const int kSamplingIndexInterval = 2;
                            // With an interval of 2, every second status packet adds a plot point.
                            // Sequence frames never reach here, and during a Wi-Fi download the
                            // counter does not advance.
                            var._samplingCounter++;
                            if (var._samplingCounter >= kSamplingIndexInterval)
                            {
                                var._samplingCounter = 0;

                                // --- SMART PLOT MEMORY MANAGEMENT ---
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    var.FlowData.Add(new PlotDataPoint { Time = now, Value = var.flow });
                                    var.VoltageData.Add(new PlotDataPoint { Time = now, Value = var.voltage });

                                    // Downsampling starts only when the total exceeds
                                    // MaxPlotPoints and the part older than the recent buffer
                                    // exceeds MaxHistoricalPoints. Both series get identical
                                    // arguments so their points stay paired by index.
                                    if (var.FlowData.Count > MaxPlotPoints)
                                    {
                                        // Caps the recent-buffer size at the list length so it
                                        // never exceeds the available points.
                                        int safeBufferThreshold = Math.Min(RecentBufferSize, var.FlowData.Count);
                                        if (var.FlowData.Count - safeBufferThreshold > MaxHistoricalPoints)
                                        {
                                            ApplyHalvingDownsampling(var.FlowData, safeBufferThreshold, MaxPlotPoints);
                                            ApplyHalvingDownsampling(var.VoltageData, safeBufferThreshold, MaxPlotPoints);
                                            var._downsamplePhase++;
                                        }
                                    }
                                });
                            }
                        }

                        // Update Log Text
                        var.text = GetTimeNow() + ": " + receivedText;

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            // Only the displayed device's BLE link writes to the shared controls.
                            // Other devices still update their own data.
                            if (ble == bluetooth[currentDevice])
                            {
                                labelBLECommunication.Text = flowcontrollerVariables[currentDevice].text;

                                // On the first packet after connecting, every control is set from
                                // the hardware, including the setpoint entry, whether or not the
                                // user is editing it.
                                if (ble.firstCommunication)
                                {
                                    // 1. ON CONNECTION: Push actual hardware status directly to UI Buttons
                                    UpdateButtonVisual(StartButton, var.onOff, "STOP", "START");
                                    UpdateButtonVisual(RegulationButton, var.autoManual, "REGULATION ON", "REGULATION OFF");
                                    UpdateButtonVisual(PurgeButton, var.purge, "PURGING", "PURGE");
                                    UpdateButtonVisual(SaveDataButton, var.sd, "SAVING...", "SAVE DATA");
                                    UpdateLEDs(); // Sync hardware indicator LEDs
                                    FlowSPEntry.Text = var.flowSPStr;
                                }
                                else
                                {
                                    // 2. SUPERVISORY MONITORING MODE:
                                    // If a sequence is running, mirror the hardware's physical state back 
                                    // to the buttons so they match what the motor is actually executing!
                                    if (var._isSequenceRunning)
                                    {
                                        UpdateButtonVisual(StartButton, var.onOff, "STOP", "START");
                                        UpdateButtonVisual(RegulationButton, var.autoManual, "REGULATION ON", "REGULATION OFF");
                                        UpdateButtonVisual(PurgeButton, var.purge, "PURGING", "PURGE");
                                        UpdateButtonVisual(SaveDataButton, var.sd, "SAVING...", "SAVE DATA");
                                        UpdateLEDs();

                                        // ONLY overwrite the UI Entry box if the user is NOT currently touching/typing in it
                                        if (!_userIsEditingFlowSP && !FlowSPEntry.IsFocused)
                                        {
                                            FlowSPEntry.Text = var.flowSPStr;
                                        }
                                    }
                                }

                                // Update text boxes safely based on user editing state
                                FlowBox.Text = var.flow.ToString();
                                // Under regulation the controller drives the voltage, so the entry
                                // is read-only and always refreshed. In manual mode it is
                                // refreshed only when the user is not editing it.
                                VoltageEntry.IsReadOnly = var.autoManual;

                                if (var.autoManual)
                                {
                                    VoltageEntry.Text = var.voltageStr;
                                }
                                else
                                {
                                    // Only update Voltage Entry if we are NOT actively typing inside it!
                                    if (!_userIsEditingVoltage && !VoltageEntry.IsFocused)
                                    {
                                        VoltageEntry.Text = var.voltageStr;
                                    }
                                }
                            }
                        });

                        ble.firstCommunication = false;

                        // =========================================================
                        // FINAL PRIORITY: SEND FRONTEND STATUS COMMANDS
                        // Status changes ($N; string) are sent only when changedState is true.
                        // =========================================================
                        if (var.changedState && ble._fcCharacteristic.CanWrite)
                        {
                            // The flag is cleared before the await, so a change the user makes
                            // while the write is in flight sets it again and is not lost. A failed
                            // write restores it, as the catch below shows.
                            var.changedState = false; // Clear flag optimistically
                            try
                            {
                                // Frame layout: N;on;regulation;setpoint;voltage;sd;purge;time;
                                // where each flag is 1 or 0. Example: running, manual, setpoint
                                // "12,5", voltageStr "800", not saving, not purging gives
                                // "N;1;0;12,5;800;0;0;<time>;". With regulation on, the measured
                                // voltage is sent instead of the typed text.
                                string text_2_send = var.onOff ? "N;1;" : "N;0;";
                                text_2_send += var.autoManual
                                    ? "1;" + var.flowSPStr + ";" + var.voltage.ToString() + ";"
                                    : "0;" + var.flowSPStr + ";" + var.voltageStr + ";";
                                text_2_send += var.sd ? "1;" : "0;";
                                text_2_send += var.purge ? "1;" : "0;";
                                text_2_send += GetTimeNow() + ";";

                                byte[] frameBytes = Encoding.UTF8.GetBytes(text_2_send);
                                await ble._fcCharacteristic.WriteAsync(frameBytes);
                            }
                            catch
                            {
                                // If write fails, restore flag so it retries on next cycle
                                var.changedState = true;
                            }
                        }
                    }
                    else
                    {
                        var.text = GetTimeNow() + ": Characteristic does not support read.";
                    }
                }
                else
                {
                    var.text = GetTimeNow() + ": No Characteristic selected.";
                }
            }
            catch
            {
                // Any read, parse or write failure ends the cycle with only a log line. The lock
                // is still released in finally.
                var.text = GetTimeNow() + ": Error receiving BLE data";
            }
            finally
            {
                // SYNCHRONIZATION RELEASE: Unlock Bluetooth communication once this cycle completes
                ble._isCommunicating = false;
            }
        }

        // =========================================================
        // BACKGROUND HTTP CLIENT (Runs on Thread Pool, zero BLE transaction freeze)
        // =========================================================
        private async Task DownloadHistoryViaWifiAsync(flowcontrollerDataVariables var, int deviceIdx)
        {
            try
            {
                // Stream the download directly to disk (Low memory footprint)
                string apUrl = DeviceAccessPointUrl + "/download";
                string cacheDir = FileSystem.CacheDirectory;
                // Each device index gets its own cache file. FileMode.Create truncates a leftover
                // file from an earlier attempt.
                string localFilePath = System.IO.Path.Combine(cacheDir, $"temp_history_{deviceIdx}.csv");

                using (var client = new HttpClient())
                {
                    // INITIAL CONNECT TIMEOUT
                    client.Timeout = TimeSpan.FromSeconds(10);

                    using (var responseStream = await client.GetStreamAsync(apUrl))
                    using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // =========================================================
                        // SET TOTAL OPERATION TIME LIMIT
                        // Wraps stream copy in a cancellation window so MCU timeouts cleanly break execution
                        // =========================================================
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(300))) // 5 mins total
                        {
                            try
                            {
                                // CopyToAsync automatically respects the CancellationToken mid-stream
                                await responseStream.CopyToAsync(fileStream, cts.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // The cancellation becomes a plain Exception so its message
                                // reaches the alert shown in the outer catch.
                                throw new Exception("Download aborted: Device stopped responding.");
                            }
                        }
                    }
                }

                // Single-pass parser (Skips the header, calculates deltas)
                List<PlotDataPoint> finalFlow = new List<PlotDataPoint>();
                List<PlotDataPoint> finalVoltage = new List<PlotDataPoint>();

                // Temporarily store parsed lines as a lightweight tuple to calculate maxElapsedSec
                List<(double elapsedSec, double flowVal, double voltVal)> parsedLines = new List<(double, double, double)>();
                double maxElapsedSec = 0.0;
                DateTime? firstTimestamp = null;

                using (var reader = new StreamReader(localFilePath))
                {
                    // Skip CSV Header: Time;Voltage;Flow
                    await reader.ReadLineAsync();

                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        // Expected line format: "Timestamp;Vxx.x;Fyy.y"
                        string[] parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
                        // Lines with fewer than three non-empty fields, or with a timestamp not in
                        // yyyyMMdd_HHmmss form, are skipped.
                        if (parts.Length >= 3)
                        {
                            // Parse Timestamp: Expected format "20260510_143005"
                            if (DateTime.TryParseExact(parts[0].Trim(), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedTimestamp))
                            {
                                if (firstTimestamp == null) firstTimestamp = parsedTimestamp;

                                // Elapsed time is measured from the first valid row. Example:
                                // first row 20260510_143005 and a later row 20260510_143125 give
                                // 80 s. Rows stamped earlier than the first give negative values,
                                // while maxElapsedSec never drops below 0.
                                double elapsedSec = (parsedTimestamp - firstTimestamp.Value).TotalSeconds;
                                if (elapsedSec > maxElapsedSec) maxElapsedSec = elapsedSec;

                                double currentFlow = 0.0;
                                double currentVoltage = 0.0;

                                // Parse telemetry blocks (Vxx.x & Fyy.y)
                                for (int i = 1; i < parts.Length; i++)
                                {
                                    string block = parts[i].Trim();
                                    if (block.StartsWith("V")) double.TryParse(block.AsSpan(1), NumberStyles.Any, CultureInfo.InvariantCulture, out currentVoltage);
                                    else if (block.StartsWith("F")) double.TryParse(block.AsSpan(1), NumberStyles.Any, CultureInfo.InvariantCulture, out currentFlow);
                                }

                                // A row without a V or F block, or with an unparsable one, is
                                // stored with 0 for that series.
                                parsedLines.Add((elapsedSec, currentFlow, currentVoltage));
                            }
                        }
                    }
                }

                // Calculate T0 AFTER the first loop so that the newest sample perfectly anchors to "Now"
                DateTime t0 = DateTime.Now.AddSeconds(-maxElapsedSec);

                // Map final plot arrays using the corrected, absolute timeline anchor
                foreach (var item in parsedLines)
                {
                    DateTime absoluteTime = t0.AddSeconds(item.elapsedSec);
                    finalFlow.Add(new PlotDataPoint { Time = absoluteTime, Value = item.flowVal });
                    finalVoltage.Add(new PlotDataPoint { Time = absoluteTime, Value = item.voltVal });
                }

                // An empty or unparsable download leaves the previous _t0 and plot data untouched.
                if (finalFlow.Count > 0) var._t0 = t0;

                // Local memory downsampling
                int safeBufferThreshold = Math.Min(RecentBufferSize, finalFlow.Count);

                ApplyHalvingDownsampling(finalFlow, safeBufferThreshold, MaxPlotPoints);
                ApplyHalvingDownsampling(finalVoltage, safeBufferThreshold, MaxPlotPoints);

                // Atomic Thread-Safety Swap: Push data straight from parser into plot lists
                if (finalFlow.Count > 0)
                {
                    // The call is awaited so the swap finishes before the cache file is deleted
                    // and the download flag is released. Clearing and refilling on the main thread
                    // means plot code never sees a mix of live and downloaded points.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        var.FlowData.Clear();
                        var.VoltageData.Clear();

                        // RESET SAMPLING GATE
                        var._samplingCounter = 0;

                        for (int i = 0; i < finalFlow.Count; i++)
                        {
                            var.FlowData.Add(finalFlow[i]);
                            var.VoltageData.Add(finalVoltage[i]);
                        }
                    });
                }

                // Clean up local cache storage memory
                if (File.Exists(localFilePath))
                {
                    File.Delete(localFilePath);
                }
            }
            catch (Exception ex)
            {
                // History download background error (timeout, session closed by device, etc.)
                MainThread.BeginInvokeOnMainThread(() => DisplayAlert("Recovery Failed", "Could not download the history: " + ex.Message, "OK"));
            }
            finally
            {
                // Release synchronization locks and restore UI buttons on the main thread
                var._isDownloadingViaWifi = false;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    RecoverDataButton.Text = "RECOVER DATA";
                    if (deviceIdx == currentDevice)
                    {
                        // Restore PlotButton back to "PLOT" if plotting was not initiated by this recovery
                        PlotButton.Text = var._isPlottingViewActive ? "HOME" : "PLOT";
                    }
                });
            }
        }

        // =========================================================
        // SEND FC STATE IMMEDIATELY
        // =========================================================
        private async Task SendFCStateImmediateAsync(flowcontrollerDataVariables v,
                                                     bluetoothVariables ble)
        {
            // While the polling cycle owns the characteristic, this only marks the state as
            // changed, so the polling cycle's final step sends the full $N; frame instead. It does
            // not wait.
            if (ble._isCommunicating)
            {
                v.changedState = true;
                return;
            }
            ble._isCommunicating = true;
            try
            {
                if (ble._fcCharacteristic != null && ble._fcCharacteristic.CanWrite)
                {
                    v.text2send = BuildFCStateMessage(v);
                    byte[] frameBytes = Encoding.UTF8.GetBytes(v.text2send);
                    await ble._fcCharacteristic.WriteAsync(frameBytes);
                    // Cleared only after a successful write. If the characteristic is missing or
                    // not writable, changedState keeps its previous value.
                    v.changedState = false;
                }
            }
            catch
            {
                v.changedState = true; // ensure retry on next cycle
            }
            finally
            {
                ble._isCommunicating = false;
            }
        }

        // =========================================================================
        // UI & PANEL CONTROLLERS
        // =========================================================================
        private void AllPanelsHide()
        {
            // Uses the displayed device, so the toggles of other devices are left as they are.
            var v = flowcontrollerVariables[currentDevice];
            FlowSetpointPanel.IsVisible = false;
            WaitTimePanel.IsVisible = false;
            WaitVolumePanel.IsVisible = false;
            PurgePanel.IsVisible = false;
            StartStopPanel.IsVisible = false;
            DatalogPanel.IsVisible = false;
            CopyStepPanel.IsVisible = false;
            LoopPanel.IsVisible = false;

            // Clear toggles
            v.flowSP_Sq_Visible = false;
            v.waitTime_Sq_Visible = false;
            v.waitVolume_Sq_Visible = false;
            v.purge_Sq_Visible = false;
            v.onOff_Sq_Visible = false;
            v.datalog_Sq_Visible = false;
            v.copyStep_Sq_Visible = false;
            v.loop_Sq_Visible = false;

            // Clear colors
            UpdateButtonVisual(FlowSetpointButton, false, "FLOW SP", "FLOW SP");
            UpdateButtonVisual(WaitTimeButton, false, "WAIT TIME", "WAIT TIME");
            UpdateButtonVisual(WaitVolumeButton, false, "WAIT VOL", "WAIT VOL");
            UpdateButtonVisual(PurgeSequenceButton, false, "PURGE", "PURGE");
            UpdateButtonVisual(StartStopControllerButton, false, "START / STOP", "START / STOP");
            UpdateButtonVisual(DatalogButton, false, "DATALOG", "DATALOG");
            UpdateButtonVisual(CopyStepButton, false, "COPY STEP", "COPY STEP");
            UpdateButtonVisual(LoopButton, false, "LOOP", "LOOP");
        }

        private void OnePanelShow(View panel, Button button, string activeText, string inactiveText)
        {
            // Everything is reset before the chosen panel is shown, so exactly one panel and its
            // button are active.
            AllPanelsHide();
            panel.IsVisible = true;
            UpdateButtonVisual(button, true, activeText, inactiveText);
        }

        // Helper for Auto/Zoom Button Visual
        private void UpdateZoomButtonVisual(Button btn, bool isAutoScale)
        {
            if (isAutoScale)
            {
                // Green marks autoscale mode and grey marks manual zoom.
                btn.Text = "🔄 AUTO";
                btn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1A642C");
            }
            else
            {
                btn.Text = "🔍 ZOOM";
                btn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#555555");
            }
        }

        // Helper to cleanly map flowcontrollerDataVariables flags to buttons
        private void UpdateAllZoomButtonVisuals()
        {
            var v = flowcontrollerVariables[currentDevice]; // Get the current device variables
            UpdateZoomButtonVisual(ResetFlowZoomButton, v._flowAutoScale);
            UpdateZoomButtonVisual(ResetVoltageZoomButton, v._voltageAutoScale);
        }

        private void InitializePlots()
        {
            var v = flowcontrollerVariables[currentDevice];
            v._flowAutoScale = true;
            v._voltageAutoScale = true;
            v._flowHasStoredLimits = false;
            v._voltageHasStoredLimits = false;
            // Resets the plot time origin for the displayed device.
            v._t0 = DateTime.Now;

            var plotPadding = GetPlotPadding();

            FlowPlotView.Plot.Clear();
            FlowPlotView.Plot.XLabel("Time (s)");
            FlowPlotView.Plot.YLabel("Flow (μl/min)");
            FlowPlotView.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#304030");
            // Both plots use the same fixed padding, which keeps their data areas the same width.
            FlowPlotView.Plot.Layout.Fixed(plotPadding);
            // The crosshairs are created hidden at the origin and are not shown until made
            // visible.
            _flowCrosshair = FlowPlotView.Plot.Add.Crosshair(0, 0);
            _flowCrosshair.IsVisible = false;
            _flowCrosshair.LineWidth = 1f;
            _flowCrosshair.LineColor = ScottPlot.Color.FromHex("#FF0000");

            VoltagePlotView.Plot.Clear();
            VoltagePlotView.Plot.XLabel("Time (s)");
            VoltagePlotView.Plot.YLabel("Voltage (mV)");
            VoltagePlotView.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#304030");
            VoltagePlotView.Plot.Layout.Fixed(plotPadding);
            _voltageCrosshair = VoltagePlotView.Plot.Add.Crosshair(0, 0);
            _voltageCrosshair.IsVisible = false;
            _voltageCrosshair.LineWidth = 1f;
            _voltageCrosshair.LineColor = ScottPlot.Color.FromHex("#FF0000");

            // Windows gets mouse rectangle zoom. Other platforms have plot input disabled, and any
            // failure there is ignored.
            bool isWindows = DeviceInfo.Platform == DevicePlatform.WinUI;

            if (isWindows)
            {
                ConfigurePlotForRectangleZoom(FlowPlotView);
                ConfigurePlotForRectangleZoom(VoltagePlotView);

                // Standardize the selection colors
                ScottPlot.Color borderColor = ScottPlot.Color.FromHex("#D868BD");

                // Flow Plot ZoomRectangle
                if (FlowPlotView.Plot.ZoomRectangle is ScottPlot.Plottables.ZoomRectangle flowZr)
                {
                    flowZr.LineStyle.Color = borderColor;
                    flowZr.LineStyle.Width = 2f;
                    // Set the read-only fill style through reflection
                    SetZoomRectangleFillColor(flowZr, borderColor.WithAlpha((byte)50));
                }

                // Voltage Plot ZoomRectangle
                if (VoltagePlotView.Plot.ZoomRectangle is ScottPlot.Plottables.ZoomRectangle volZr)
                {
                    volZr.LineStyle.Color = borderColor;
                    volZr.LineStyle.Width = 2f;
                    SetZoomRectangleFillColor(volZr, borderColor.WithAlpha((byte)50));
                }
            }
            else
            {
                try
                {
                    FlowPlotView.UserInputProcessor.IsEnabled = false;
                }
                catch
                {
                }
                try
                {
                    VoltagePlotView.UserInputProcessor.IsEnabled = false;
                }
                catch
                {
                }
            }

            UpdateAllZoomButtonVisuals();
        }

        /// <summary>
        /// Safely bypasses the read-only interface property by reading the underlying C# auto-backing field.
        /// </summary>
        private static void SetZoomRectangleFillColor(ScottPlot.Plottables.ZoomRectangle zr, ScottPlot.Color color)
        {
            try
            {
                // Reach into the object instance and find its private auto-backing field: <FillStyle>k__BackingField
                var backingField = zr.GetType().GetField("<FillStyle>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                if (backingField?.GetValue(zr) is ScottPlot.FillStyle actualFill)
                {
                    // Nothing is written back with SetValue. The fetched fill object is modified
                    // in place.
                    actualFill.Color = color;
                }
            }
            catch (Exception)
            {
                // Silent fallback if reflection fails
            }
        }

        // Configures one plot for right-button drag rectangle zoom
        private void ConfigurePlotForRectangleZoom(ScottPlot.Maui.MauiPlot plotView)
        {
            // Replace the default interactions with a single right-button drag zoom rectangle.
            try
            {
                plotView.UserInputProcessor.IsEnabled = true;
                // Removing the default responses leaves right-button drag zoom as the only mouse
                // interaction.
                plotView.UserInputProcessor.UserActionResponses.Clear();

                plotView.UserInputProcessor.UserActionResponses.Add(
                    new ScottPlot.Interactivity.UserActionResponses.MouseDragZoomRectangle(
                        ScottPlot.Interactivity.StandardMouseButtons.Right
                    )
                );
            }
            catch (Exception)
            {
                // Silent fallback: disable built-in interactivity if it cannot be configured
                try { plotView.UserInputProcessor.IsEnabled = false; } catch { }
            }
        }

    }
}
