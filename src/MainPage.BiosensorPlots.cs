/*
 * Draws the current device's two biosensor channel plots and an optional temperature trace, and
 * recovers logged history from the device over HTTP. UpdateBiosensorPlots copies the device's
 * three point collections, rebases their times to seconds, redraws both plots and keeps
 * per-channel axis limits in the device's variables object. If the visible limits move away from
 * the ones it last set, that channel leaves auto-scale until the reset handler restores it. The
 * history download parses a CSV into the same three collections, thins older channel points, and
 * swaps the collections on the main thread.
 */
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FlowController;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Rebuilds both plots from scratch on each call, so nothing drawn earlier survives. It returns
    /// early if the current device has no variables object or either plot view is missing, and the
    /// outer catch swallows every exception so a failed redraw leaves the previous image in place.
    /// </summary>
    private void UpdateBiosensorPlots()
    {
        var v = biosensorVariables[currentDevice];
        if (v == null || BiosensorCh1PlotView?.Plot == null || BiosensorCh2PlotView?.Plot == null) return;

        try
        {
            // Works on array copies so later sorting, min/max and last-value lookups do not read
            // the live collections; if copying either channel throws InvalidOperationException the
            // whole redraw is skipped.
            PlotDataPoint[] ch1Snapshot, ch2Snapshot;
            try
            {
                ch1Snapshot = v.Channel1PlotData.ToArray();
                ch2Snapshot = v.Channel2PlotData.ToArray();
            }
            catch (InvalidOperationException) { return; }

            // A temperature copy failure only drops the temperature trace, so the channels are
            // still drawn.
            PlotDataPoint[] tempSnapshot;
            try { tempSnapshot = v.TemperaturePlotData.ToArray(); }
            catch { tempSnapshot = Array.Empty<PlotDataPoint>(); }

            // The time origin is the earlier of the two channels' first elements, falling back to
            // temperature and then _plotT0; only element 0 of each snapshot is compared. Example:
            // ch1 starts 5 s and ch2 starts 2 s after some instant, so ch2 starts at x = 0 and ch1
            // at x = 3. Temperature samples older than the origin get negative x.
            var absoluteZeroTime = v._plotT0;
            if (ch1Snapshot.Length > 0 && ch2Snapshot.Length > 0)
                absoluteZeroTime = ch1Snapshot[0].Time < ch2Snapshot[0].Time ? ch1Snapshot[0].Time : ch2Snapshot[0].Time;
            else if (ch1Snapshot.Length > 0)
                absoluteZeroTime = ch1Snapshot[0].Time;
            else if (ch2Snapshot.Length > 0)
                absoluteZeroTime = ch2Snapshot[0].Time;
            else if (tempSnapshot.Length > 0)
                absoluteZeroTime = tempSnapshot[0].Time;

            // Setup units
            string ch1Unit = v.channel1Mode switch
            {
                "TEER"   => "|Z|/|Z₀|",
                "pH"     => "V",
                "Glucose"  => "µA",
                "Lactate"  => "µA",
                _          => ""
            };
            // Same mapping as channel 1; any mode not listed gets an empty Y-axis label.
            string ch2Unit = v.channel2Mode switch
            {
                "TEER"   => "|Z|/|Z₀|",
                "pH"     => "V",
                "Glucose"  => "µA",
                "Lactate"  => "µA",
                _          => ""
            };

            // Convert points
            var ch1Points = ch1Snapshot
                .OrderBy(p => p.Time)
                .Select(p => new Coordinates((p.Time - absoluteZeroTime).TotalSeconds, p.Value))
                .ToArray();
            // Ordering by time before conversion keeps the scatter line from doubling back if
            // points were stored out of order.
            var ch2Points = ch2Snapshot
                .OrderBy(p => p.Time)
                .Select(p => new Coordinates((p.Time - absoluteZeroTime).TotalSeconds, p.Value))
                .ToArray();
            // Temperature uses the same origin as the channels so all three series line up on the
            // shared time axis.
            var tempPoints = tempSnapshot
                .OrderBy(p => p.Time)
                .Select(p => new Coordinates((p.Time - absoluteZeroTime).TotalSeconds, p.Value))
                .ToArray();

            // Markers are drawn only on Windows; on other platforms the size is 0 and only the
            // line shows.
            bool isNotWin = DeviceInfo.Platform != DevicePlatform.WinUI;
            var markerSize = isNotWin ? 0f : 8f;
            var tempMarkerSize = isNotWin ? 0f : 10f;
            var colorA = ScottPlot.Color.FromHex("#1A642C");
            var colorB = ScottPlot.Color.FromHex("#D868BD");
            var black = ScottPlot.Color.FromHex("#111111");
            var transparent = ScottPlot.Color.FromHex("#00000000");

            // Update Channel 1
            BiosensorCh1PlotView.Plot.Clear();

            // Clear removes every plottable, so axis labels, grid and padding are reapplied before
            // the new series is added.
            ConfigurePlotStyle(BiosensorCh1PlotView, ch1Unit);
            if (ch1Points.Length > 0)
            {
                var scatter1 = BiosensorCh1PlotView.Plot.Add.Scatter(ch1Points);
                scatter1.LineWidth = 4;
                scatter1.Color = colorA;
                scatter1.MarkerSize = markerSize;
            }

            // Calculate limits for Channel 1
            var xValuesCh1 = ch1Points.Select(p => p.X);
            // When temperature is shown its times widen the X range so the trace is not cut off at
            // either end.
            if (_biosensorShowTemperature) xValuesCh1 = xValuesCh1.Concat(tempPoints.Select(p => p.X));
            var xArrayCh1 = xValuesCh1.ToArray();
            
            // With no points the range defaults to 0–60 s.
            var dataMinTimeCh1 = xArrayCh1.Length > 0 ? xArrayCh1.Min() : 0;
            var dataMaxTimeCh1 = xArrayCh1.Length > 0 ? xArrayCh1.Max() : 60;
            // A single point or identical times would give a zero-width axis; the span is forced
            // to 60 s, so one point at x = 5 gives 5–65.
            if (dataMaxTimeCh1 <= dataMinTimeCh1) dataMaxTimeCh1 = dataMinTimeCh1 + 60;

            // Top is 1.15 × the largest value but at least 1; bottom is 1.15 × the smallest but at
            // most 0, so the axis always spans 0–1. Example: values 0.2–0.8 give 0–1; values
            // −0.4–2 give −0.46–2.3.
            var collectedMaxCh1 = ch1Snapshot.Length > 0 ? Math.Max(ch1Snapshot.Max(p => p.Value) * 1.15, 1.0) : 1.0;
            var collectedMinCh1 = ch1Snapshot.Length > 0 ? Math.Min(ch1Snapshot.Min(p => p.Value) * 1.15, 0.0) : 0.0;

            // Smart Layout Shift detection for Ch1
            if (v._ch1AutoScale && v._ch1HasStoredLimits)
            {
                // GetLimits can throw; any failure just leaves the channel in auto-scale.
                try
                {
                    var currentLimits = BiosensorCh1PlotView.Plot.Axes.GetLimits();
                    // A difference of more than 1 s on X or 0.5 on Y from the limits this method
                    // last set is taken as a user pan or zoom. The channel then freezes at the
                    // user's view instead of snapping back on the next update.
                    if (Math.Abs(currentLimits.Left - v._storedCh1XMin) > 1.0 || 
                        Math.Abs(currentLimits.Right - v._storedCh1XMax) > 1.0 || 
                        Math.Abs(currentLimits.Bottom - v._storedCh1YMin) > 0.5 || 
                        Math.Abs(currentLimits.Top - v._storedCh1YMax) > 0.5)
                    {
                        v._ch1AutoScale = false;
                        v._storedCh1XMin = currentLimits.Left;
                        v._storedCh1XMax = currentLimits.Right;
                        v._storedCh1YMin = currentLimits.Bottom;
                        v._storedCh1YMax = currentLimits.Top;
                        // The button change is queued to the UI thread because this method may run
                        // off it.
                        MainThread.BeginInvokeOnMainThread(() => UpdateZoomButtonVisual(ResetBiosensorCh1ZoomButton, false));
                    }
                }
                catch { }
            }

            // Auto-scale applies the computed limits and records them, and the shift check on the
            // next call compares against exactly these values.
            if (v._ch1AutoScale)
            {
                BiosensorCh1PlotView.Plot.Axes.SetLimits(left: dataMinTimeCh1, right: dataMaxTimeCh1, bottom: collectedMinCh1, top: collectedMaxCh1);
                v._storedCh1XMin = dataMinTimeCh1; v._storedCh1XMax = dataMaxTimeCh1;
                v._storedCh1YMin = collectedMinCh1; v._storedCh1YMax = collectedMaxCh1;
                v._ch1HasStoredLimits = true;
            }
            else
            {
                // Manual mode reapplies the stored limits, because Clear and the new series would
                // otherwise leave the axes wherever the plot puts them.
                BiosensorCh1PlotView.Plot.Axes.SetLimits(left: v._storedCh1XMin, right: v._storedCh1XMax, bottom: v._storedCh1YMin, top: v._storedCh1YMax);
            }

            if (_biosensorShowTemperature && tempPoints.Length > 0)
            {
                var tempAxis1 = BiosensorCh1PlotView.Plot.Axes.Right;
                tempAxis1.IsVisible = true;
                double tempMin1 = 0;
                // The temperature axis runs from 0 to 1.1 × the highest temperature, never below
                // 45. A peak of 37 gives 40.7, so the top is 45; a peak of 50 gives 55.
                double tempMax1 = Math.Max(tempSnapshot.Max(p => p.Value) * 1.1, 45);
                BiosensorCh1PlotView.Plot.Axes.SetLimitsY(tempMin1, tempMax1, tempAxis1);

                var scatterTemp1 = BiosensorCh1PlotView.Plot.Add.Scatter(tempPoints);
                scatterTemp1.LineWidth = 4;
                scatterTemp1.MarkerSize = tempMarkerSize;
                scatterTemp1.Color = colorB;
                // Binding the series to the right axis keeps temperature off the channel's Y
                // scale.
                scatterTemp1.Axes.YAxis = tempAxis1;
            }

            // Update Channel 2
            BiosensorCh2PlotView.Plot.Clear();
            
            // Channel 2 repeats the channel 1 steps on its own plot, flags and stored limits.
            ConfigurePlotStyle(BiosensorCh2PlotView, ch2Unit);
            if (ch2Points.Length > 0)
            {
                var scatter2 = BiosensorCh2PlotView.Plot.Add.Scatter(ch2Points);
                scatter2.LineWidth = 4;
                scatter2.Color = colorA;
                scatter2.MarkerSize = markerSize;
            }

            // Calculate limits for Channel 2
            var xValuesCh2 = ch2Points.Select(p => p.X);
            // Temperature times widen channel 2's X range the same way.
            if (_biosensorShowTemperature) xValuesCh2 = xValuesCh2.Concat(tempPoints.Select(p => p.X));
            var xArrayCh2 = xValuesCh2.ToArray();
            
            var dataMinTimeCh2 = xArrayCh2.Length > 0 ? xArrayCh2.Min() : 0;
            var dataMaxTimeCh2 = xArrayCh2.Length > 0 ? xArrayCh2.Max() : 60;
            // A zero-width range is again widened to 60 s.
            if (dataMaxTimeCh2 <= dataMinTimeCh2) dataMaxTimeCh2 = dataMinTimeCh2 + 60;

            // Same padding rule as channel 1: top at least 1, bottom at most 0.
            var collectedMaxCh2 = ch2Snapshot.Length > 0 ? Math.Max(ch2Snapshot.Max(p => p.Value) * 1.15, 1.0) : 1.0;
            var collectedMinCh2 = ch2Snapshot.Length > 0 ? Math.Min(ch2Snapshot.Min(p => p.Value) * 1.15, 0.0) : 0.0;

            // Smart Layout Shift detection for Ch2
            if (v._ch2AutoScale && v._ch2HasStoredLimits)
            {
                try
                {
                    var currentLimits = BiosensorCh2PlotView.Plot.Axes.GetLimits();
                    // Same thresholds as channel 1: 1 s on X, 0.5 on Y.
                    if (Math.Abs(currentLimits.Left - v._storedCh2XMin) > 1.0 || 
                        Math.Abs(currentLimits.Right - v._storedCh2XMax) > 1.0 || 
                        Math.Abs(currentLimits.Bottom - v._storedCh2YMin) > 0.5 || 
                        Math.Abs(currentLimits.Top - v._storedCh2YMax) > 0.5)
                    {
                        v._ch2AutoScale = false;
                        v._storedCh2XMin = currentLimits.Left;
                        v._storedCh2XMax = currentLimits.Right;
                        v._storedCh2YMin = currentLimits.Bottom;
                        v._storedCh2YMax = currentLimits.Top;
                        // Channel 2's zoom button is switched to its non-auto look on the UI
                        // thread.
                        MainThread.BeginInvokeOnMainThread(() => UpdateZoomButtonVisual(ResetBiosensorCh2ZoomButton, false));
                    }
                }
                catch { }
            }

            // Recorded limits feed the next call's shift check for channel 2.
            if (v._ch2AutoScale)
            {
                BiosensorCh2PlotView.Plot.Axes.SetLimits(left: dataMinTimeCh2, right: dataMaxTimeCh2, bottom: collectedMinCh2, top: collectedMaxCh2);
                v._storedCh2XMin = dataMinTimeCh2; v._storedCh2XMax = dataMaxTimeCh2;
                v._storedCh2YMin = collectedMinCh2; v._storedCh2YMax = collectedMaxCh2;
                v._ch2HasStoredLimits = true;
            }
            else
            {
                // Frozen channel 2 keeps the user's last view.
                BiosensorCh2PlotView.Plot.Axes.SetLimits(left: v._storedCh2XMin, right: v._storedCh2XMax, bottom: v._storedCh2YMin, top: v._storedCh2YMax);
            }

            if (_biosensorShowTemperature && tempPoints.Length > 0)
            {
                var tempAxis2 = BiosensorCh2PlotView.Plot.Axes.Right;
                tempAxis2.IsVisible = true;
                double tempMin2 = 0;
                // Same 0 to at-least-45 temperature range as channel 1.
                double tempMax2 = Math.Max(tempSnapshot.Max(p => p.Value) * 1.1, 45);
                BiosensorCh2PlotView.Plot.Axes.SetLimitsY(tempMin2, tempMax2, tempAxis2);

                var scatterTemp2 = BiosensorCh2PlotView.Plot.Add.Scatter(tempPoints);
                scatterTemp2.LineWidth = 4;
                scatterTemp2.MarkerSize = tempMarkerSize;
                scatterTemp2.Color = colorB;
                scatterTemp2.Axes.YAxis = tempAxis2;
            }

            // The plots are refreshed here with the new data, and again below once titles and
            // labels are set on the UI thread.
            BiosensorCh1PlotView.Refresh();
            BiosensorCh2PlotView.Refresh();

            if (isNotWin)
            {
                // Off Windows the title colour is forced to near-black on the UI thread.
                MainThread.BeginInvokeOnMainThread(() => {
                    BiosensorCh1PlotView.Plot.Axes.Title.Label.ForeColor = black;
                    BiosensorCh2PlotView.Plot.Axes.Title.Label.ForeColor = black;
                });
            }

            // Update Legend Titles
            string ch1LegendTitle = string.IsNullOrEmpty(v.channel1Mode) ? "Channel 1" : $"Channel 1 — {v.channel1Mode}";
            // An empty mode gives just the channel name; otherwise the mode is appended after a
            // dash.
            string ch2LegendTitle = string.IsNullOrEmpty(v.channel2Mode) ? "Channel 2" : $"Channel 2 — {v.channel2Mode}";

            // Update last values
            string lastCh1 = ch1Snapshot.Length > 0 ? ch1Snapshot.Last().Value.ToString("F4", CultureInfo.InvariantCulture).Replace('.', ',') : "--";
            // Channel 2's last value uses the same format and fallback.
            string lastCh2 = ch2Snapshot.Length > 0 ? ch2Snapshot.Last().Value.ToString("F4", CultureInfo.InvariantCulture).Replace('.', ',') : "--";
            // Label and title text are set inside one UI-thread callback, followed by a final
            // refresh so the titles appear.
            MainThread.BeginInvokeOnMainThread(() => {
                // Update legends
                BiosensorCh1PlotView.Plot.Axes.Title.Label.Text = ch1LegendTitle;
                BiosensorCh2PlotView.Plot.Axes.Title.Label.Text = ch2LegendTitle;

                // Update temporal values
                BiosensorLastCh1Label.Text = lastCh1;
                BiosensorLastCh2Label.Text = lastCh2;

                BiosensorCh1PlotView.Refresh();
                BiosensorCh2PlotView.Refresh();
            });
        }
        catch (Exception)
        {
            // Silent fallback to avoid UI freezes
        }
    }

    /// <summary>
    /// Applies shared styling after each Clear: the time and unit axis labels, grid colour, fixed
    /// padding from GetPlotPadding, and one dark colour for the left and bottom axes. The right
    /// temperature axis is not styled here.
    /// </summary>
    private void ConfigurePlotStyle(ScottPlot.Maui.MauiPlot plot, string unit)
    {
        ScottPlot.Color basicColor = ScottPlot.Color.FromHex("#111111");
        plot.Plot.XLabel("Time (s)");
        plot.Plot.YLabel(unit);
        plot.Plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#304030");
        plot.Plot.Layout.Fixed(GetPlotPadding());
        foreach (ScottPlot.IAxis axis in new ScottPlot.IAxis[] { plot.Plot.Axes.Left, plot.Plot.Axes.Bottom })
        {
            axis.Label.ForeColor = basicColor;
            axis.TickLabelStyle.ForeColor = basicColor;
            axis.FrameLineStyle.Color = basicColor;
            axis.MajorTickStyle.Color = basicColor;
            axis.MinorTickStyle.Color = basicColor;
        }
    }

    /// <summary>
    /// Downloads the device's CSV history into a cache file, parses it, thins older channel points
    /// and replaces all three collections. The finally block always clears _isDownloadingViaWifi
    /// and restores both button captions, whether or not the download succeeded.
    /// </summary>
    private async Task DownloadBiosensorHistoryViaWifiAsync(biosensorDataVariables var, int deviceIdx)
    {
        try
        {
            string downloadUrl = DeviceAccessPointUrl + "/download";

            // One file per device index; FileMode.Create overwrites any file left by an earlier
            // failed attempt.
            string localFilePath = Path.Combine(FileSystem.CacheDirectory, $"temp_bs_history_{deviceIdx}.csv");

            using (var client = new HttpClient())
            {
                // The 10-second client timeout limits obtaining the response; copying the body is
                // bounded separately by the 300-second token below.
                client.Timeout = TimeSpan.FromSeconds(10);
                using (var responseStream = await client.GetStreamAsync(downloadUrl))
                using (var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(300)))
                {
                    await responseStream.CopyToAsync(fileStream, cts.Token);
                }
            }

            var parsedCh1 = new List<PlotDataPoint>();
            var parsedCh2 = new List<PlotDataPoint>();
            var parsedTemp = new List<PlotDataPoint>();

            using (var reader = new StreamReader(localFilePath))
            {
                // The first line is a header and is discarded without checks.
                await reader.ReadLineAsync(); // Skip header
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Empty fields are dropped, so positions shift if a field is blank. A row
                    // needs at least five non-empty fields: timestamp, mode, channel, then data
                    // fields with temperature last.
                    var parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5)
                    {
                        // Rows whose first field is not in yyyyMMdd_HHmmss form are skipped.
                        if (!DateTime.TryParseExact(parts[0].Trim(), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
                            continue;

                        double ch1Value = 0;
                        double ch2Value = 0;
                        double tempVal = 0;
                        bool hasCh1 = false;
                        bool hasCh2 = false;
                        bool hasTemp = false;
                        
                        string mode = parts[1].ToUpper().Trim();
                        string deviceCh = parts[2].ToUpper().Trim();
                        
                        // The last field is read as temperature, and commas become dots so "36,5"
                        // parses as 36.5. It is recorded for any row with a valid timestamp,
                        // whatever its channel.
                        if (double.TryParse(parts[parts.Length - 1].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double tempParsed))
                        {
                            tempVal = tempParsed;
                            hasTemp = true;
                        }

                        double extractedDataValue = 0;
                        bool hasData = false;

                        // Every field is scanned, uppercased, for the mode's prefix: "ZN" for
                        // TEER, "E" for PH, "I" for GLU and LAC. A later match overwrites an
                        // earlier one, so "ZN1,25" yields 1.25 unless another ZN field follows.
                        foreach (var part in parts)
                        {
                            string p = part.Trim().ToUpper();
                            if (mode == "TEER")
                            {
                                if (p.StartsWith("ZN"))
                                {
                                    if (double.TryParse(p.Substring(2).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out extractedDataValue))
                                        hasData = true;
                                }
                            }
                            else if (mode == "PH")
                            {
                                if (p.StartsWith("E"))
                                {
                                    if (double.TryParse(p.Substring(1).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out extractedDataValue))
                                        hasData = true;
                                }
                            }
                            else if (mode == "GLU" || mode == "LAC")
                            {
                                if (p.StartsWith("I"))
                                {
                                    if (double.TryParse(p.Substring(1).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out extractedDataValue))
                                        hasData = true;
                                }
                            }
                        }

                        // Data goes to a channel only when the third field is CH1 or CH2; any
                        // other channel name keeps just the temperature.
                        if (hasData)
                        {
                            if (deviceCh == "CH1") { ch1Value = extractedDataValue; hasCh1 = true; }
                            else if (deviceCh == "CH2") { ch2Value = extractedDataValue; hasCh2 = true; }
                        }

                        if (hasCh1)
                        {
                            parsedCh1.Add(new PlotDataPoint { Time = time, Value = ch1Value });
                        }
                        if (hasCh2)
                        {
                            parsedCh2.Add(new PlotDataPoint { Time = time, Value = ch2Value });
                        }
                        if (hasTemp)
                        {
                            parsedTemp.Add(new PlotDataPoint { Time = time, Value = tempVal });
                        }
                    }
                }
            }

            // The newest RecentBufferSize points of each channel, or all of them if fewer, are
            // kept at full resolution.
            int split1 = Math.Min(RecentBufferSize, parsedCh1.Count);
            int split2 = Math.Min(RecentBufferSize, parsedCh2.Count);

            // Only the channel lists are thinned; temperature is loaded in full.
            ApplyBiosensorUniformDownsampling(parsedCh1, split1, MaxPlotPoints);
            ApplyBiosensorUniformDownsampling(parsedCh2, split2, MaxPlotPoints);

            // The collections are cleared and refilled on the UI thread so the plot code never
            // sees a half-replaced set from another thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var.Channel1PlotData.Clear();
                var.Channel2PlotData.Clear();
                var.TemperaturePlotData.Clear();

                foreach (var p in parsedCh1) var.Channel1PlotData.Add(p);
                foreach (var p in parsedCh2) var.Channel2PlotData.Add(p);
                foreach (var p in parsedTemp) var.TemperaturePlotData.Add(p);
            });

            // Reached only when everything above succeeded; after a failure the file stays until
            // the next attempt overwrites it.
            if (File.Exists(localFilePath))
                File.Delete(localFilePath);
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported in an alert, and the existing plot data is left
            // as it was.
            Debug.WriteLine($"[BIOSENSOR-WIFI] Exception downloading history for device {deviceIdx}: {ex.Message}");
            MainThread.BeginInvokeOnMainThread(() => DisplayAlert("Recovery Failed", "Could not download the history: " + ex.Message, "OK"));
        }
        finally
        {
            // Always reset the download lock and button text regardless of success or failure
            var._isDownloadingViaWifi = false;
            // Both recover buttons are reset, since either one may have started the download.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                BiosensorCh1RecoverDataButton.Text = "RECOVER DATA";
                BiosensorCh2RecoverDataButton.Text = "RECOVER DATA";
            });
        }
    }

    /// <summary>
    /// Keeps the last recentCount points as they are and thins the older ones to fit. It keeps a
    /// point only if it is at least 0.85 × interval seconds after the last kept one, doubling the
    /// interval until the old part fits. Example: max 1000, recent 200, 5000 old points 1 s apart;
    /// intervals 1, 2 and 4 keep 5000, 2500 and 1250. Interval 8 has threshold 6.8, so every 7th
    /// point is kept: 715 ≤ 800, stop.
    /// </summary>
    private static void ApplyBiosensorUniformDownsampling(List<PlotDataPoint> data, int recentCount, int maxTotalPoints)
    {
        // Lists already within the limit are left untouched.
        if (data == null || data.Count <= maxTotalPoints)
            return;

        int oldCount = data.Count - recentCount;
        // Nothing older than the recent segment means nothing to thin.
        if (oldCount <= 0)
            return;

        // At least 1, because the first old point is always kept and the loop must be able to
        // stop. If recentCount reaches the maximum, only that first point survives.
        int maxOldPoints = Math.Max(1, maxTotalPoints - recentCount);

        var recentSegment = new List<PlotDataPoint>(recentCount);
        for (int i = oldCount; i < data.Count; i++)
            recentSegment.Add(data[i]);

        List<PlotDataPoint> downsampledOld = new List<PlotDataPoint>();
        double intervalSecs = 1.0;

        while (true)
        {
            downsampledOld.Clear();
            downsampledOld.Add(data[0]);

            DateTime lastTime = data[0].Time;
            // The 0.85 factor lets samples slightly under the nominal interval survive timing
            // jitter.
            double threshold = intervalSecs * 0.85;

            for (int i = 1; i < oldCount; i++)
            {
                if ((data[i].Time - lastTime).TotalSeconds >= threshold)
                {
                    downsampledOld.Add(data[i]);
                    lastTime = data[i].Time;
                }
            }

            if (downsampledOld.Count <= maxOldPoints)
                break;

            intervalSecs *= 2.0;
        }

        // The list is rebuilt in place, so the caller's list holds the thinned old points followed
        // by the recent segment.
        data.Clear();
        data.AddRange(downsampledOld);
        data.AddRange(recentSegment);
    }

    /// <summary>
    /// Returns channel 1 to auto-scale and discards its stored limits, so the next redraw cannot
    /// read its own reset as a user zoom. It redraws at once only when panelSelected is 1.
    /// </summary>
    private void OnResetBiosensorCh1Zoom_Clicked(object sender, EventArgs e)
    {
        var v = biosensorVariables[currentDevice];
        v._ch1AutoScale = true;
        v._ch1HasStoredLimits = false;
        BiosensorCh1InfoOverlay.IsVisible = false;
        UpdateZoomButtonVisual(ResetBiosensorCh1ZoomButton, true);
        
        if (v.panelSelected == 1)
        {
            UpdateBiosensorPlots();
        }
    }

    /// <summary>
    /// Same reset for channel 2: auto-scale back on, stored limits discarded, overlay hidden,
    /// immediate redraw only when panelSelected is 1.
    /// </summary>
    private void OnResetBiosensorCh2Zoom_Clicked(object sender, EventArgs e)
    {
        var v = biosensorVariables[currentDevice];
        v._ch2AutoScale = true;
        v._ch2HasStoredLimits = false;
        BiosensorCh2InfoOverlay.IsVisible = false;
        UpdateZoomButtonVisual(ResetBiosensorCh2ZoomButton, true);
        
        if (v.panelSelected == 1)
        {
            UpdateBiosensorPlots();
        }
    }

    /// <summary>
    /// Passes the channel 1 plot and a name prefix to SavePlotScreenshot.
    /// </summary>
    private async void OnScreenshotBiosensorCh1_Clicked(object sender, EventArgs e)
    {
        await SavePlotScreenshot(BiosensorCh1PlotView.Plot, "Biosensor_Ch1");
    }

    /// <summary>
    /// Passes the channel 2 plot with its own prefix.
    /// </summary>
    private async void OnScreenshotBiosensorCh2_Clicked(object sender, EventArgs e)
    {
        await SavePlotScreenshot(BiosensorCh2PlotView.Plot, "Biosensor_Ch2");
    }
}
