/*
 * Drives the chart and sequence screens of MainPage for the device selected by currentDevice, with
 * per-device state held in flowcontrollerDataVariables entries. UpdatePlots rebuilds the flow and
 * voltage charts from snapshots of that device's point collections. It switches a chart from auto
 * to manual scaling once the user's zoom departs from the limits it last set. The halving
 * downsamplers thin the older part of a time-ordered point list while keeping its newest points,
 * and screenshot saving renders a chart to PNG in a platform-specific folder. Sequence text from
 * the device becomes numbered display rows, and later progress updates re-read those rows to place
 * the ► marker, add progress and mirror each step onto the controls, so the display strings act as
 * a shared format.
 */
using ScottPlot;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Rebuilds both charts from scratch on each call in a fixed order: snapshot, detect a user
        /// zoom, capture manual limits, clear, add one scatter per chart, set limits, refresh. Any
        /// exception in the body is caught by the outer catch, so a failed update ends silently
        /// without reaching the caller.
        /// </summary>
        private void UpdatePlots()
        {
            var v = flowcontrollerVariables[currentDevice];
            // Skips the whole update when the device entry or either plot view is not ready yet;
            // nothing is cleared in that case.
            if (v == null || FlowPlotView?.Plot == null || VoltagePlotView?.Plot == null)
            {
                return;
            }

            try
            {
                PlotDataPoint[] flowDataSnapshot;
                PlotDataPoint[] voltageDataSnapshot;

                // Copying into arrays lets the rest of the method work on fixed data while the
                // source collections keep changing; enumerating them throws
                // InvalidOperationException if they are modified mid-copy.
                try
                {
                    // Take a thread-safe snapshot of the data
                    flowDataSnapshot = [.. v.FlowData];
                    voltageDataSnapshot = [.. v.VoltageData];
                }
                catch (InvalidOperationException)
                {
                    // Collection was modified during enumeration, skip this update
                    return;
                }

                // Check if user has manually changed zoom while in auto mode
                // If so, switch to manual mode to preserve their zoom
                if (v._flowAutoScale && v._flowHasStoredLimits)
                {
                    try
                    {
                        var currentLimits = FlowPlotView.Plot.Axes.GetLimits();
                        // Tolerances are 1.0 on X (seconds) and 0.5 on Y: a stored X max of 120
                        // against a current right edge of 121.5 differs by 1.5, so the flow chart
                        // turns manual and keeps the user's view from then on. Only limits stored
                        // by an earlier auto pass can trigger this, hence the _flowHasStoredLimits
                        // check.
                        if (Math.Abs(currentLimits.Left - v._storedFlowXMin) > 1.0 ||
                            Math.Abs(currentLimits.Right - v._storedFlowXMax) > 1.0 ||
                            Math.Abs(currentLimits.Bottom - v._storedFlowYMin) > 0.5 ||
                            Math.Abs(currentLimits.Top - v._storedFlowYMax) > 0.5)
                        {
                            // User has zoomed/panned, lock to manual
                            v._flowAutoScale = false;
                            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                            {
                            });
                        }
                    }
                    catch
                    {
                        // Ignore errors while checking limits
                    }
                }

                // Same detection for the voltage chart against its own stored limits, so each
                // chart switches to manual independently.
                if (v._voltageAutoScale && v._voltageHasStoredLimits)
                {
                    try
                    {
                        var currentLimits = VoltagePlotView.Plot.Axes.GetLimits();
                        if (Math.Abs(currentLimits.Left - v._storedVoltXMin) > 1.0 ||
                            Math.Abs(currentLimits.Right - v._storedVoltXMax) > 1.0 ||
                            Math.Abs(currentLimits.Bottom - v._storedVoltYMin) > 0.5 ||
                            Math.Abs(currentLimits.Top - v._storedVoltYMax) > 0.5)
                        {
                            // User has zoomed/panned, lock to manual
                            v._voltageAutoScale = false;
                            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                            {
                            });
                        }
                    }
                    catch
                    {
                        // Ignore errors while checking limits
                    }
                }

                // Store current limits BEFORE clearing if in manual mode
                double flowMinX = 0, flowMaxX = 60, flowMinY = 0, flowMaxY = 10;
                // These defaults (0–60 s, 0–10) apply only if reading the manual limits below
                // fails; in auto mode the limits are computed afresh further down.
                double voltMinX = 0, voltMaxX = 60, voltMinY = 0, voltMaxY = 10;

                // The user's current view is captured here and set again after replotting, so
                // manual mode keeps it across every rebuild.
                if (!v._flowAutoScale)
                {
                    try
                    {
                        var limits = FlowPlotView.Plot.Axes.GetLimits();
                        flowMinX = limits.Left;
                        flowMaxX = limits.Right;
                        flowMinY = limits.Bottom;
                        flowMaxY = limits.Top;
                    }
                    catch { }
                }

                if (!v._voltageAutoScale)
                {
                    try
                    {
                        var limits = VoltagePlotView.Plot.Axes.GetLimits();
                        voltMinX = limits.Left;
                        voltMaxX = limits.Right;
                        voltMinY = limits.Bottom;
                        voltMaxY = limits.Top;
                    }
                    catch { }
                }

                // Create coordinate arrays
                var flowCoords = flowDataSnapshot
                    .OrderBy(dp => dp.Time)
                    .Select(dp => new Coordinates((dp.Time - v._t0).TotalSeconds, dp.Value))
                    .ToArray();

                // Like the flow series above, each point becomes (seconds since v._t0, value)
                // sorted by time so the line runs left to right; a sample 90.5 s after _t0 with
                // value 3.2 becomes (90.5, 3.2), and samples before _t0 get negative X.
                var voltageCoords = voltageDataSnapshot
                    .OrderBy(dp => dp.Time)
                    .Select(dp => new Coordinates((dp.Time - v._t0).TotalSeconds, dp.Value))
                    .ToArray();

                // Clear and replot
                FlowPlotView.Plot.Clear();
                // Both plots are emptied and rebuilt on every call, so any plottable added to them
                // elsewhere is removed here.
                VoltagePlotView.Plot.Clear();

                // Add scatter plots
                var flowScatter = FlowPlotView.Plot.Add.Scatter(flowCoords);
                flowScatter.LineWidth = 4;
                flowScatter.Color = ScottPlot.Color.FromHex("#1A642C");
                // A marker size of 0 draws only the connecting line, with no dot per sample.
                flowScatter.MarkerSize = 0;

                var voltageScatter = VoltagePlotView.Plot.Add.Scatter(voltageCoords);
                voltageScatter.LineWidth = 4;
                voltageScatter.Color = ScottPlot.Color.FromHex("#1A642C");
                voltageScatter.MarkerSize = 0;

                // Calculate axis limits
                var minX = 0.0;
                // The auto X range runs from 0 to the latest flow time, and the voltage chart
                // reuses this same maxX, so both share the flow series' X extent; with no flow
                // points it is 60.
                var maxX = flowCoords.Length > 0 ? flowCoords.Max(p => p.X) : 60;
                var flowMaxY_auto = flowDataSnapshot.Length > 0 ? flowDataSnapshot.Max(dp => dp.Value) : 10;
                // The Y top gets 10% headroom above the largest value but never drops below 10: a
                // peak of 20 gives 22, while a peak of 5 gives 5.5, which is raised to 10. The Y
                // bottom is fixed at 0 in auto mode.
                flowMaxY_auto = Math.Max(flowMaxY_auto * 1.1, 10);

                var voltMaxY_auto = voltageDataSnapshot.Length > 0 ? voltageDataSnapshot.Max(dp => dp.Value) : 10;
                voltMaxY_auto = Math.Max(voltMaxY_auto * 1.1, 10);

                // Set limits based on plot-specific auto-scale setting
                if (v._flowAutoScale)
                {
                    // Recording exactly what was set lets the next call detect a user zoom by
                    // comparing against these values.
                    FlowPlotView.Plot.Axes.SetLimits(minX, maxX, 0, flowMaxY_auto);
                    v._storedFlowXMin = minX;
                    v._storedFlowXMax = maxX;
                    v._storedFlowYMin = 0;
                    v._storedFlowYMax = flowMaxY_auto;
                    v._flowHasStoredLimits = true;
                }
                else
                {
                    // Restore the stored limits we captured before clearing
                    FlowPlotView.Plot.Axes.SetLimits(flowMinX, flowMaxX, flowMinY, flowMaxY);
                }

                // Voltage auto limits use the shared maxX and the voltage series' own Y top,
                // stored the same way for the next call's zoom check.
                if (v._voltageAutoScale)
                {
                    VoltagePlotView.Plot.Axes.SetLimits(minX, maxX, 0, voltMaxY_auto);
                    v._storedVoltXMin = minX;
                    v._storedVoltXMax = maxX;
                    v._storedVoltYMin = 0;
                    v._storedVoltYMax = voltMaxY_auto;
                    v._voltageHasStoredLimits = true;
                }
                else
                {
                    // Restore the stored limits we captured before clearing
                    VoltagePlotView.Plot.Axes.SetLimits(voltMinX, voltMaxX, voltMinY, voltMaxY);
                }

                // Refresh plots
                FlowPlotView.Refresh();
                VoltagePlotView.Refresh();

                // Update UI on main thread
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Labels are set from the captured snapshots, so they show the counts just
                    // plotted even if the collections have grown since.
                    if (flowPointsLabel != null)
                    {
                        flowPointsLabel.Text = $"Points: {flowDataSnapshot.Length}";
                    }

                    if (voltagePointsLabel != null)
                    {
                        voltagePointsLabel.Text = $"Points: {voltageDataSnapshot.Length}";
                    }
                });

                // Android force refresh
                if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                {
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    {
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keep the last N points fully, and downsample older points by halving each time
        /// Modifies the list in-place
        /// </summary>
        private static void ApplyHalvingDownsampling(List<PlotDataPoint> data, int recentCount, int maxTotalPoints)
        {
            // Nothing happens while the list is within maxTotalPoints, or when every point falls
            // in the recent block.
            if (data == null || data.Count <= maxTotalPoints)
            {
                return;
            }

            // The first olderCount entries form the older portion and the last recentCount stay
            // untouched; the list is treated as ordered by time, since the span uses only the
            // first and last older entries.
            int olderCount = data.Count - recentCount;
            if (olderCount <= 0)
            {
                return;
            }

            // This is the point budget left for the older portion once the recent block is
            // reserved.
            int targetForOlder = maxTotalPoints - recentCount;

            // Start with 1 second spacing, keep doubling until old portion fits
            double timeSpan = (data[olderCount - 1].Time - data[0].Time).TotalSeconds;
            double maxInterval = 1.0;

            // The interval doubles until the span fits the budget: a 1000 s span with a budget of
            // 300 tries 1 s (1000 > 300), then 2 s (500 > 300), then 4 s (250), which ends the
            // loop.
            while (timeSpan / maxInterval > targetForOlder)
            {
                maxInterval *= 2.0; // Halve the points
            }

            // Reserve recent points fully
            var recentPoints = new List<PlotDataPoint>(recentCount);
            for (int i = data.Count - recentCount; i < data.Count; i++)
            {
                recentPoints.Add(data[i]);
            }

            // Downsample only the older portion
            var downsampledOld = new List<PlotDataPoint>();
            downsampledOld.Add(data[0]); // Always keep first

            DateTime lastKeptTime = data[0].Time;
            // With a 4 s interval the threshold is 3.4 s; because it is below the interval, the
            // older portion can keep somewhat more points than targetForOlder.
            double minSpacing = maxInterval * 0.85; // Allow 15% variation for smoother downsampling

            for (int i = 1; i < olderCount; i++)
            {
                // Spacing is measured from the last kept point, so with samples every 1 s and a
                // 3.4 s threshold roughly every fourth sample survives.
                if ((data[i].Time - lastKeptTime).TotalSeconds >= minSpacing)
                {
                    downsampledOld.Add(data[i]);
                    lastKeptTime = data[i].Time;
                }
            }

            // Replace data in-place
            data.Clear();
            data.AddRange(downsampledOld);  // Old data (downsampled)
            data.AddRange(recentPoints);    // Recent points (all preserved at end)
        }

        /// <summary>
        /// Apply halving downsampling to ObservableCollection
        /// </summary>
        private static void ApplyHalvingDownsampling(ObservableCollection<PlotDataPoint> data, int recentCount, int maxTotalPoints)
        {
            // Same algorithm, early returns and interval search as the List overload; only the
            // final refill differs.
            if (data == null || data.Count <= maxTotalPoints)
            {
                return;
            }

            int olderCount = data.Count - recentCount;
            if (olderCount <= 0)
            {
                return;
            }

            int targetForOlder = maxTotalPoints - recentCount;

            // Start with 1 second spacing, keep doubling until old portion fits
            double timeSpan = (data[olderCount - 1].Time - data[0].Time).TotalSeconds;
            double maxInterval = 1.0;

            while (timeSpan / maxInterval > targetForOlder)
            {
                maxInterval *= 2.0; // Halve the points
            }

            // Reserve recent points fully
            var recentPoints = new List<PlotDataPoint>(recentCount);
            for (int i = data.Count - recentCount; i < data.Count; i++)
            {
                recentPoints.Add(data[i]);
            }

            // Downsample only the older portion
            var downsampledOld = new List<PlotDataPoint>();
            downsampledOld.Add(data[0]); // Always keep first

            DateTime lastKeptTime = data[0].Time;
            double minSpacing = maxInterval * 0.85; // Allow 15% variation for smoother downsampling

            for (int i = 1; i < olderCount; i++)
            {
                if ((data[i].Time - lastKeptTime).TotalSeconds >= minSpacing)
                {
                    downsampledOld.Add(data[i]);
                    lastKeptTime = data[i].Time;
                }
            }

            // Replace data in-place
            data.Clear();
            // The collection is refilled one item at a time because ObservableCollection has no
            // AddRange. Clear raises a Reset notification and each Add raises its own, so
            // observers see the rebuild step by step.
            foreach (var point in downsampledOld)
            {
                data.Add(point);  // Old data (downsampled)
            }
            foreach (var point in recentPoints)
            {
                data.Add(point);  // Recent points (all preserved at end)
            }
        }

        /// <summary>
        /// Save the current plot as a PNG image
        /// </summary>
        private async Task SavePlotScreenshot(ScottPlot.Plot plot, string plotName)
        {
            // Any failure while rendering or writing becomes an Error alert carrying the exception
            // message instead of propagating to the caller.
            try
            {
                // Create filename with timestamp
                var timestamp = DateTime.Now;
                // The name carries the local date and time to the second, so two saves of the same
                // plot within one second share a name, and the later write replaces the earlier
                // file.
                string filename = $"FlowController_{plotName}_{timestamp:yyyyMMdd_HHmmss}.png";

                // Render plot to image bytes
                var image = plot.GetImage(1920, 1080);
                // The chart is rendered at a fixed 1920×1080 regardless of its on-screen size,
                // then encoded as PNG.
                byte[] imageBytes = image.GetImageBytes(ScottPlot.ImageFormat.Png, 100);

                // Get save path based on platform
                string filePath;

                // On Android and iOS the file is written to the app's own data folder before the
                // permission step runs, so it exists even if that step is denied or fails.
                if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // On mobile, save to app's internal data directory
                    filePath = Path.Combine(FileSystem.AppDataDirectory, filename);
                    await File.WriteAllBytesAsync(filePath, imageBytes);

                    // Also try to save to public Pictures directory if accessible
                    await SaveToGallery(filePath, filename);
                }
                else if (DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    // On Windows, save directly to Downloads folder
                    string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    string downloadsPath = Path.Combine(rootPath, "Downloads");
                    // The Downloads path is the user profile folder plus "Downloads"; the folder
                    // is not created here, so if it is missing the write throws into the catch
                    // below.
                    filePath = Path.Combine(downloadsPath, filename);

                    await File.WriteAllBytesAsync(filePath, imageBytes);

                    // Show where the file was saved
                    await DisplayAlert("Success",
                        $"Screenshot saved to:\n{filePath}", "OK");
                    return; // Exit early for Windows as we've already shown success
                }

                // Reports only the file name, unlike the Windows branch, which shows the full
                // path.
                await DisplayAlert("Success",
                    $"Screenshot saved: {filename}", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error",
                    $"Failed to save screenshot: {ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Request the storage permission needed for saving to the device gallery
        /// </summary>
        private async Task SaveToGallery(string filePath, string filename)
        {
            // Asks for StorageWrite only when it is not already granted and alerts if it is still
            // refused. Any exception is swallowed, leaving the copy already written to the app
            // data folder.
            try
            {
                // Request storage permission on Android
                var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                if (status != PermissionStatus.Granted)
                {
                    await DisplayAlert("Permission Required",
                        "Storage permission is required to save screenshots", "OK");
                    return;
                }
            }
            catch (Exception)
            {
                // If gallery save fails, at least it's saved in app directory
            }
        }

        /// <summary>
        /// Sets the busy spinner and the plot button caption from the current device's state. Only
        /// deviceType 0 can show loading; for other types the spinner is hidden and the caption is
        /// left as it was.
        /// </summary>
        private void SyncHistoryBusyIndicatorForCurrentDevice()
        {
            bool isFlowController = bluetooth[currentDevice].deviceType == 0;
            bool isLoadingHistory = isFlowController && flowcontrollerVariables[currentDevice]._isReceivingHistory;

            HistoryBusyIndicator.IsVisible = isLoadingHistory;
            HistoryBusyIndicator.IsRunning = isLoadingHistory;

            if (!isFlowController || !PlotButton.IsVisible)
            {
                return;
            }

            // Caption precedence: LOADING... while history is arriving, otherwise HOME inside the
            // plotting view and PLOT outside it.
            PlotButton.Text = isLoadingHistory
                ? "LOADING..."
                : flowcontrollerVariables[currentDevice]._isPlottingViewActive ? "HOME" : "PLOT";
        }

        /// <summary>
        /// Hiding the plot navigation also stops the busy spinner, while showing it leaves the
        /// spinner untouched; SyncHistoryBusyIndicatorForCurrentDevice is what turns the spinner
        /// on.
        /// </summary>
        private void SetPlotNavigationVisible(bool visible)
        {
            PlotButtonContainer.IsVisible = visible;
            PlotButton.IsVisible = visible;

            if (!visible)
            {
                HistoryBusyIndicator.IsVisible = false;
                HistoryBusyIndicator.IsRunning = false;
            }
        }

        /// <summary>
        /// Builds the semicolon-separated state message: a leading N, then on/off, auto/manual,
        /// flow setpoint, voltage, sd and purge, with flags as 1 or 0, then GetTimeNow() and a
        /// trailing semicolon. For example, on, manual, flowSPStr "12,5", voltageStr "3,3", sd off
        /// and purge on gives N;1;0;12.5;3.3;0;1;&lt;time&gt;;.
        /// </summary>
        private string BuildFCStateMessage(flowcontrollerDataVariables v)
        {
            // Decimal commas from the entry text become dots, and a null string is sent as 0.
            string flowSP = (v.flowSPStr ?? "0").Replace(',', '.');
            // In auto mode the numeric voltage field is sent, formatted with the invariant culture
            // so the separator is always a dot; in manual mode the typed voltage string is sent
            // instead.
            string voltage = v.autoManual
                ? v.voltage.ToString(CultureInfo.InvariantCulture)
                : (v.voltageStr ?? "0").Replace(',', '.');

            return $"N;{(v.onOff ? 1 : 0)};{(v.autoManual ? 1 : 0)};{flowSP};{voltage};{(v.sd ? 1 : 0)};{(v.purge ? 1 : 0)};{GetTimeNow()};";
        }

        /// <summary>
        /// Parses a '|'-separated sequence into numbered rows for v.SequenceSteps. Each step is cut
        /// at its first ';' and converted to display text, and steps that convert to an empty
        /// string are dropped without using up a number. For example,
        /// "|START_DEVICE;x|FOO|WAIT_TIME:90|" yields "Step 1: Start Device" and "Step 2: Wait 0h
        /// 1min 30s".
        /// </summary>
        private async Task ProcessReceivedSequenceAsync(flowcontrollerDataVariables v, string sequenceData)
        {
            // Outer whitespace and pipes are removed first, and the split skips empty entries
            // between consecutive pipes.
            sequenceData = sequenceData.Trim().Trim('|');
            string[] rawSteps = sequenceData.Split('|', StringSplitOptions.RemoveEmptyEntries);

            var newSteps = new List<string>();
            int stepNumber = 1;

            foreach (string rawStep in rawSteps)
            {
                string stepData = rawStep.Contains(';')
                    ? rawStep.Substring(0, rawStep.IndexOf(';')).Trim()
                    : rawStep.Trim();

                string displayText = ConvertDeviceFormatToDisplay(stepData);
                if (!string.IsNullOrEmpty(displayText))
                {
                    newSteps.Add($"Step {stepNumber}: {displayText}");
                    stepNumber++;
                }
            }

            // Parsing finishes before the switch to the main thread. Clearing _lastStepVisualState
            // makes the next UpdateSequenceExecutionVisual rewrite every row instead of skipping
            // rows whose cached text happens to match.
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            {
                v.SequenceSteps.Clear();
                v._lastStepVisualState.Clear();
                foreach (string step in newSteps)
                {
                    v.SequenceSteps.Add(new SequenceStepItem { BaseText = step, Progress = "" });
                }
            });
        }

        /// <summary>
        /// Maps one device step token to display text that the rest of this class parses back.
        /// UpdateSequenceExecutionVisual matches "Wait", "μl" and "Loop from Step N, M times", and
        /// ExecuteStepVisualOnly matches "Set Flow Setpoint", "Start Device" and the other
        /// captions, so changing a string here changes those matches. An empty result means the
        /// token was not recognized.
        /// </summary>
        private string ConvertDeviceFormatToDisplay(string deviceStep)
        {
            if (deviceStep == "START_DEVICE")
            {
                return "Start Device";
            }
            if (deviceStep == "STOP_DEVICE")
            {
                return "Stop Device";
            }
            if (deviceStep == "PURGE_ON")
            {
                return "Purge ON";
            }
            if (deviceStep == "PURGE_OFF")
            {
                return "Purge OFF";
            }
            if (deviceStep == "LOGGING_ON")
            {
                return "Datalog START";
            }
            if (deviceStep == "LOGGING_OFF")
            {
                return "Datalog STOP";
            }

            if (deviceStep.StartsWith("FLOW_SP:"))
            {
                // The value is passed on unchecked apart from turning '.' into ',' for display;
                // "FLOW_SP:12.5" becomes "Set Flow Setpoint 12,5 μl/min".
                string flowValue = deviceStep.Substring(8).Replace('.', ',');
                return "Set Flow Setpoint " + flowValue + " μl/min";
            }

            // Seconds are parsed with the invariant culture and truncated to whole seconds: 3725.7
            // gives 3725, shown as "Wait 1h 2min 5s". An unparseable value falls through every
            // later check and returns an empty string, so the step is dropped.
            if (deviceStep.StartsWith("WAIT_TIME:") &&
                double.TryParse(deviceStep.Substring(10), NumberStyles.Any, CultureInfo.InvariantCulture, out double waitSeconds))
            {
                int totalSeconds = (int)waitSeconds;
                int hours = totalSeconds / 3600;
                int minutes = totalSeconds % 3600 / 60;
                int seconds = totalSeconds % 60;
                return $"Wait {hours}h {minutes}min {seconds}s";
            }

            if (deviceStep.StartsWith("WAIT_VOL:"))
            {
                // For example, "WAIT_VOL:2.5" becomes "Wait 2,5 μl".
                string volume = deviceStep.Substring(9).Replace('.', ',');
                return "Wait " + volume + " μl";
            }

            if (deviceStep.StartsWith("LOOP:"))
            {
                // Only the first two ':' parts are used, taking the first run of digits from each:
                // "LOOP:3:5" gives "Loop from Step 3, 5 times", and a part without digits leaves
                // the step unrecognized.
                string[] loopParts = deviceStep.Substring(5).Split(':');
                if (loopParts.Length >= 2)
                {
                    string fromStep = Regex.Match(loopParts[0], "\\d+").Value;
                    string repeatCount = Regex.Match(loopParts[1], "\\d+").Value;
                    if (!string.IsNullOrEmpty(fromStep) && !string.IsNullOrEmpty(repeatCount))
                    {
                        return $"Loop from Step {fromStep}, {repeatCount} times";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Recomputes every row's marker and progress for the step reported as running, then
        /// applies only the changed rows on the main thread. stepIndex is zero-based and
        /// out-of-range values are ignored. progress is parsed as whole seconds for timed waits or
        /// as a volume for volume waits, and loopIteration above 0 is the current pass of the
        /// enclosing loop.
        /// </summary>
        private void UpdateSequenceExecutionVisual(flowcontrollerDataVariables v, int stepIndex, string progress, int loopIteration = 0)
        {
            if (stepIndex < 0 || stepIndex >= v.SequenceSteps.Count)
            {
                return;
            }

            // Find the loop step that encloses the current step
            int activeLoopIndex = -1;
            string activeLoopProgress = "";

            // When a loop pass is reported, the first loop row after the current step whose range
            // covers it is found. For example, with a loop at index 4 reading "Loop from Step 2, 3
            // times", stepIndex 2 and loopIteration 2, loopStart 2 gives 2 >= 1 and 2 < 4, so row
            // 4 is marked with " (2/3)".
            if (loopIteration > 0)
            {
                for (int i = stepIndex + 1; i < v.SequenceSteps.Count; i++)
                {
                    string loopText = v.SequenceSteps[i].BaseText;
                    // Rows may already carry a "► " or two-space marker and a " (...)" suffix from
                    // earlier updates, so both are stripped to recover the plain "Step N: ..."
                    // text before matching.
                    loopText = loopText.StartsWith("► ") ? loopText.Substring(2) : loopText.StartsWith("  ") ? loopText.Substring(2) : loopText;
                    int loopProgressStart = loopText.IndexOf(" (");
                    if (loopProgressStart > 0)
                    {
                        loopText = loopText.Substring(0, loopProgressStart);
                    }

                    if (loopText.Contains("Loop from Step"))
                    {
                        var loopMatch = Regex.Match(loopText, "Loop from Step (\\d+), (\\d+) times");
                        if (loopMatch.Success &&
                            int.TryParse(loopMatch.Groups[1].Value, out int loopStart) &&
                            int.TryParse(loopMatch.Groups[2].Value, out int loopTotal) &&
                            stepIndex >= loopStart - 1 && stepIndex < i)
                        {
                            activeLoopIndex = i;
                            activeLoopProgress = $" ({loopIteration}/{loopTotal})";
                            break;
                        }
                    }
                }
            }

            var newVisualStates = new Dictionary<int, string>();

            for (int i = 0; i < v.SequenceSteps.Count; i++)
            {
                string stepText = v.SequenceSteps[i].BaseText;
                // The same stripping is needed here because the marker becomes part of BaseText
                // when rows are applied below.
                stepText = stepText.StartsWith("► ") ? stepText.Substring(2) : stepText.StartsWith("  ") ? stepText.Substring(2) : stepText;
                int progressStart = stepText.IndexOf(" (");
                if (progressStart > 0)
                {
                    stepText = stepText.Substring(0, progressStart);
                }

                // Every row other than the current one and its enclosing loop gets the two-space
                // marker and no progress, which clears marks left by earlier steps.
                string marker = "  ";
                string progressText = "";

                if (i == stepIndex)
                {
                    marker = "► ";

                    // Timed waits are recognized by their h/min/s units; a progress of 3725 shows
                    // as " (01:02:05)", and a progress that is not a whole number leaves the
                    // suffix empty.
                    if (stepText.Contains("Wait") &&
                        (stepText.Contains("h") || stepText.Contains("min") || stepText.Contains("s")))
                    {
                        if (int.TryParse(progress, out int remainingSeconds))
                        {
                            int hours = remainingSeconds / 3600;
                            int minutes = remainingSeconds % 3600 / 60;
                            int seconds = remainingSeconds % 60;
                            progressText = $" ({hours:D2}:{minutes:D2}:{seconds:D2})";
                        }
                    }
                    else if (stepText.Contains("Wait") && stepText.Contains("μl"))
                    {
                        // Volume progress is parsed with the invariant culture and shown with one
                        // decimal in the current culture, so "12.34" appears as " (12.3 μl)" or
                        // with a comma.
                        if (double.TryParse(progress, NumberStyles.Any, CultureInfo.InvariantCulture, out double volume))
                        {
                            progressText = $" ({volume:F1} μl)";
                        }
                    }
                    else if (stepText.Contains("Loop from Step"))
                    {
                        // When the loop row itself is current, it shows the pass count only if
                        // loopIteration is above 0.
                        var loopMatch = Regex.Match(stepText, "Loop from Step (\\d+), (\\d+) times");
                        if (loopMatch.Success && int.TryParse(loopMatch.Groups[2].Value, out int loopTotal) && loopIteration > 0)
                        {
                            progressText = $" ({loopIteration}/{loopTotal})";
                        }
                    }
                }
                else if (i == activeLoopIndex)
                {
                    marker = "► ";
                    progressText = activeLoopProgress;
                }

                // The composed marker + text + progress string is compared with the cached one
                // below to decide whether the row needs updating.
                newVisualStates[i] = marker + stepText + progressText;
            }

            // Row objects and the cache change on the main thread; the computation above worked
            // from the row texts as they were when this call started.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                v._currentSequenceStep = stepIndex;

                foreach (var state in newVisualStates)
                {
                    int index = state.Key;
                    string visual = state.Value;

                    // Only touch steps whose visual state changed
                    if (!v._lastStepVisualState.TryGetValue(index, out string? lastVisual) || lastVisual != visual)
                    {
                        // Splitting at the first " (" puts the marker and step text into BaseText
                        // and the progress suffix into Progress.
                        string baseText = visual;
                        string stepProgress = "";
                        int progressStart = visual.IndexOf(" (");
                        if (progressStart > 0)
                        {
                            baseText = visual.Substring(0, progressStart);
                            stepProgress = visual.Substring(progressStart);
                        }

                        v.SequenceSteps[index].BaseText = baseText;
                        v.SequenceSteps[index].Progress = stepProgress;
                        v._lastStepVisualState[index] = visual;
                    }
                }

                // The first progress update of a sequence marks it as running; the STOP SEQUENCE
                // caption and the LEDs change only if v is the entry currently on screen.
                if (!v._isSequenceRunning)
                {
                    v._isSequenceRunning = true;
                    for (int i = 0; i < flowcontrollerVariables.Length; i++)
                    {
                        if (ReferenceEquals(flowcontrollerVariables[i], v) && i == currentDevice)
                        {
                            StartStopSequenceButton.Text = "STOP SEQUENCE";
                            UpdateLEDs();
                            break;
                        }
                    }
                }

                // This runs after the running flag is set, since ExecuteStepVisualOnly does
                // nothing for a sequence that is not running.
                ExecuteStepVisualOnly(v, stepIndex);
            });
        }

        /// <summary>
        /// Mirrors the current step's effect onto v's fields and the controls, for the device on
        /// screen only. The row is reduced to the action text after "Step N: " before matching, and
        /// rows without ": " are skipped.
        /// </summary>
        private void ExecuteStepVisualOnly(flowcontrollerDataVariables v, int stepIndex)
        {
            if (stepIndex < 0 || stepIndex >= v.SequenceSteps.Count)
            {
                return;
            }

            if (!v._isSequenceRunning)
            {
                return;
            }

            string stepText = v.SequenceSteps[stepIndex].BaseText;
            stepText = stepText.StartsWith("► ") ? stepText.Substring(2) : stepText.StartsWith("  ") ? stepText.Substring(2) : stepText;
            int progressStart = stepText.IndexOf(" (");
            if (progressStart > 0)
            {
                stepText = stepText.Substring(0, progressStart);
            }

            // For example, "► Step 2: Set Flow Setpoint 12,5 μl/min" splits, once stripped, into
            // "Step 2" and the action.
            string[] stepParts = stepText.Split(": ", StringSplitOptions.RemoveEmptyEntries);
            if (stepParts.Length < 2)
            {
                return;
            }

            string action = stepParts[1];

            // Only reflect the step on screen for the device being shown
            if (Array.IndexOf(flowcontrollerVariables, v) != currentDevice)
            {
                return;
            }

            // The first number in the action is taken as the setpoint ("12,5" in the example),
            // stored with a comma, and written to the entry unless the user is typing in it.
            if (action.StartsWith("Set Flow Setpoint"))
            {
                var valueMatch = Regex.Match(action, "(\\d+(?:[.,]\\d+)?)");
                if (valueMatch.Success)
                {
                    v.flowSPStr = valueMatch.Groups[1].Value.Replace('.', ',');
                    if (!_userIsEditingFlowSP && !FlowSPEntry.IsFocused)
                    {
                        FlowSPEntry.Text = v.flowSPStr;
                    }
                }
            }
            else if (action.StartsWith("Start Device"))
            {
                // Start also turns regulation on, while Stop turns only the device off and leaves
                // regulation as it was.
                v.onOff = true;
                v.autoManual = true;
            }
            else if (action.StartsWith("Stop Device"))
            {
                v.onOff = false;
            }
            else if (action.Contains("Purge ON"))
            {
                v.purge = true;
            }
            else if (action.Contains("Purge OFF"))
            {
                v.purge = false;
            }
            else if (action.Contains("Datalog START"))
            {
                v.sd = true;
            }
            else if (action.Contains("Datalog STOP"))
            {
                v.sd = false;
            }

            // Buttons and LEDs are refreshed after every step, including wait and loop steps that
            // change no field.
            UpdateButtonVisual(StartButton, v.onOff, "STOP", "START");
            UpdateButtonVisual(RegulationButton, v.autoManual, "REGULATION ON", "REGULATION OFF");
            UpdateButtonVisual(PurgeButton, v.purge, "PURGING", "PURGE");
            UpdateButtonVisual(SaveDataButton, v.sd, "SAVING...", "SAVE DATA");
            UpdateLEDs();
        }

        /// <summary>
        /// Renumbers rows by position after the list changes: each row containing ": " becomes
        /// "Step {position+1}: action" with its marker and progress removed. For example, after
        /// removing the second of four rows, the row reading "Step 3: Purge ON", now at index 1,
        /// becomes "Step 2: Purge ON". Only the leading number changes; a loop's from-step number
        /// in the action text stays as it was.
        /// </summary>
        private void RenumberSequenceSteps(flowcontrollerDataVariables v)
        {
            for (int i = 0; i < v.SequenceSteps.Count; i++)
            {
                string stepText = v.SequenceSteps[i].BaseText;
                stepText = stepText.StartsWith("► ") ? stepText.Substring(2) : stepText.StartsWith("  ") ? stepText.Substring(2) : stepText;
                int progressStart = stepText.IndexOf(" (");
                if (progressStart > 0)
                {
                    stepText = stepText.Substring(0, progressStart);
                }

                int separator = stepText.IndexOf(": ");
                if (separator >= 0)
                {
                    string action = stepText.Substring(separator + 2).Trim();
                    v.SequenceSteps[i].BaseText = $"Step {i + 1}: {action}";
                    v.SequenceSteps[i].Progress = "";
                }
            }
        }
    }
}
