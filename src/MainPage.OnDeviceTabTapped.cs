/*
 * Switches one shared MainPage layout between device tabs and routes the page's buttons and entry
 * fields to per-tab state. Each tab's state lives in arrays indexed by currentDevice. The
 * bluetooth entry's deviceType picks which state object is used: 0 uses flowcontrollerVariables, 1
 * uses biosensorVariables, 2 uses rockerVariables. Any other type gets a generic layout.
 * OnDeviceTabTapped must set currentDevice before any handler here reads it, because every handler
 * works on whichever tab was selected last. Toggle handlers flip a flag, redraw the button at once
 * and only then await the state send, so the UI does not wait on Bluetooth.
 */
using Microsoft.Maui.Controls;
using System;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Hidden developer toggle that shows or hides the BLE communication label.
        /// </summary>
        private void DeveloperButtonClicked(object sender, EventArgs e)
        {
            developerTapCount++;
            // The check is "> 10", so the label toggles on the 11th tap. The count then restarts
            // from zero, so it takes another 11 taps to toggle it back.
            if (developerTapCount > 10)
            {
                labelBLECommunication.IsVisible = !labelBLECommunication.IsVisible;
                developerTapCount = 0;
            }
        }

        private void OnDeviceTabTapped(object sender, TappedEventArgs e)
        {
            // Tab switches are ignored while a scan is running, because the scan fills the
            // found-device list of the current tab.
            if (_isScanning) return;
            // The tap parameter is a 1-based tab number as text. For example, "2" gives
            // selectedDevice 2 and currentDevice 1 as the array index. A missing or non-numeric
            // parameter changes nothing.
            if (e.Parameter is string deviceNumberStr && int.TryParse(deviceNumberStr, out int deviceNumber))
            {
                selectedDevice = deviceNumber;
                currentDevice = selectedDevice - 1;

                UpdateDeviceTabs();

                // Flow controller tab: each shared control is reloaded from this tab's saved
                // state, so nothing from the previously shown tab stays on screen.
                if (bluetooth[currentDevice].deviceType == 0)
                {
                    TitleLabel.IsVisible = true;
                    TitleLabel.Text = "FLOWCONTROLLER";
                    ProgramButton.IsVisible = true;
                    // The plot button sits in the third column, next to the one-column sequence
                    // button.
                    Grid.SetColumn(PlotButtonContainer, 2);
                    Grid.SetColumnSpan(PlotButtonContainer, 1);
                    SetPlotNavigationVisible(true);
                    Grid.SetColumnSpan(ProgramButton, 1);
                    SequenceIndicatorLED.IsVisible = true;
                    SaveDataIndicatorLED.IsVisible = true;
                    SequenceIndicatorLEDName.IsVisible = true;
                    SaveDataIndicatorLEDName.IsVisible = true;

                    BatteryIcon.IsVisible = flowcontrollerVariables[currentDevice].batteryVisible;
                    BatteryLabel.IsVisible = flowcontrollerVariables[currentDevice].batteryVisible;
                    BatteryLabel.Text = $"{flowcontrollerVariables[currentDevice].batteryPercent}%";

                    // Panels that belong to the other device types are hidden explicitly, because
                    // they may still be visible from the previous tab.
                    RockerControlPanel.IsVisible = false;
                    RockerSequencePanel.IsVisible = false;
                    BiosensorControlPanel.IsVisible = false;

                    SequenceStepsCollection.ItemsSource = flowcontrollerVariables[currentDevice].SequenceSteps;
                    var v = flowcontrollerVariables[currentDevice];

                    UpdateButtonVisual(StartButton, v.onOff, "STOP", "START");
                    UpdateButtonVisual(RegulationButton, v.autoManual, "REGULATION ON", "REGULATION OFF");
                    UpdateButtonVisual(PurgeButton, v.purge, "PURGING", "PURGE");
                    UpdateButtonVisual(SaveDataButton, v.sd, "SAVING...", "SAVE DATA");

                    FlowSPEntry.Text = v.flowSPStr;
                    FlowBox.Text = v.flow.ToString();
                    VoltageEntry.Text = v.voltageStr;
                    VoltageEntry.IsReadOnly = v.autoManual;
                    StartStopSequenceButton.Text = v._isSequenceRunning ? "STOP SEQUENCE" : "START SEQUENCE";

                    // panelSelected 0 means control, 1 means plot, and any other value falls
                    // through to the sequence panel.
                    HideAllMainPanels();
                    if (v.panelSelected == 0)
                    {
                        ControlPanel.IsVisible = true;
                        ProgramButton.Text = "SEQUENCE";
                        PlotButton.Text = "PLOT";
                    }
                    else if (v.panelSelected == 1)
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

                    // Reopens the sequence-editor sub-panel that was open for this tab. The flags
                    // are checked in this fixed order, so if several are set, only the first one's
                    // panel opens. If none is set, no sub-panel call is made.
                    if (v.flowSP_Sq_Visible)
                    {
                        OnePanelShow(FlowSetpointPanel, FlowSetpointButton, "FLOW SP", "FLOW SP");
                        v.flowSP_Sq_Visible = true;
                    }
                    else if (v.waitTime_Sq_Visible)
                    {
                        OnePanelShow(WaitTimePanel, WaitTimeButton, "WAIT TIME", "WAIT TIME");
                        v.waitTime_Sq_Visible = true;
                    }
                    else if (v.waitVolume_Sq_Visible)
                    {
                        OnePanelShow(WaitVolumePanel, WaitVolumeButton, "WAIT VOL", "WAIT VOL");
                        v.waitVolume_Sq_Visible = true;
                    }
                    else if (v.purge_Sq_Visible)
                    {
                        OnePanelShow(PurgePanel, PurgeSequenceButton, "PURGE", "PURGE");
                        v.purge_Sq_Visible = true;
                    }
                    else if (v.onOff_Sq_Visible)
                    {
                        OnePanelShow(StartStopPanel, StartStopControllerButton, "START / STOP", "START / STOP");
                        v.onOff_Sq_Visible = true;
                    }
                    else if (v.datalog_Sq_Visible)
                    {
                        OnePanelShow(DatalogPanel, DatalogButton, "DATALOG", "DATALOG");
                        v.datalog_Sq_Visible = true;
                    }
                    else if (v.copyStep_Sq_Visible)
                    {
                        OnePanelShow(CopyStepPanel, CopyStepButton, "COPY STEP", "COPY STEP");
                        v.copyStep_Sq_Visible = true;
                    }
                    else if (v.loop_Sq_Visible)
                    {
                        OnePanelShow(LoopPanel, LoopButton, "LOOP", "LOOP");
                        v.loop_Sq_Visible = true;
                    }

                    // The stored axis limits belong to the plot as it was last drawn. Clearing
                    // them makes UpdatePlots fit the axes to this tab's data again.
                    if (v._isPlottingViewActive)
                    {
                        v._flowHasStoredLimits = false;
                        v._voltageHasStoredLimits = false;
                        UpdatePlots();
                    }
                    UpdateLEDs();
                }
                else if (bluetooth[currentDevice].deviceType == 1)
                {
                    TitleLabel.IsVisible = true;
                    TitleLabel.Text = "BIOSENSOR";
                    BatteryIcon.IsVisible = false;
                    BatteryLabel.IsVisible = false;

                    SequenceIndicatorLED.IsVisible = true;
                    SaveDataIndicatorLED.IsVisible = true;
                    SequenceIndicatorLEDName.IsVisible = true;
                    SaveDataIndicatorLEDName.IsVisible = true;

                    ProgramButton.IsVisible = false;
                    SetPlotNavigationVisible(true); // BIOSENSOR: plot navigation shown
                    // With the sequence button hidden, the plot button container spans three
                    // columns starting at column 0, so it fills the row.
                    Grid.SetColumn(PlotButtonContainer, 0);
                    Grid.SetColumnSpan(PlotButtonContainer, 3);

                    HideAllMainPanels();
                    BiosensorControlPanel.IsVisible = true;

                    // Only panelSelected 1 counts as the plot view here; any other value shows the
                    // control panel label.
                    PlotButton.Text = (biosensorVariables[currentDevice].panelSelected == 1) ? "HOME" : "PLOT";

                    SyncBiosensorUiFromState();
                    UpdateBiosensorPlots();
                    UpdateLEDs();
                }
                else if (bluetooth[currentDevice].deviceType == 2)
                {
                    TitleLabel.IsVisible = true;
                    TitleLabel.Text = "ROCKER";
                    BatteryIcon.IsVisible = false;
                    BatteryLabel.IsVisible = false;

                    SequenceIndicatorLED.IsVisible = true;
                    SaveDataIndicatorLED.IsVisible = false;
                    SequenceIndicatorLEDName.IsVisible = true;
                    SaveDataIndicatorLEDName.IsVisible = false;

                    SetPlotNavigationVisible(false); // ROCKER: plot navigation hidden
                    Grid.SetColumnSpan(ProgramButton, 3);
                    ProgramButton.IsVisible = true;
                    Grid.SetColumn(PlotButtonContainer, 2);
                    Grid.SetColumnSpan(PlotButtonContainer, 1);

                    // The flow controller and biosensor panels are hidden one by one instead of
                    // through HideAllMainPanels.
                    ControlPanel.IsVisible = false;
                    PlotPanel.IsVisible = false;
                    SequencePanel.IsVisible = false;
                    BiosensorControlPanel.IsVisible = false;
                    BiosensorPlotPanel.IsVisible = false;

                    RockerSequenceStepsCollection.ItemsSource = rockerVariables[currentDevice].SequenceSteps;
                    var rv = rockerVariables[currentDevice];
                    RockerStartStopSequenceButton.Text = rv._isSequenceRunning ? "STOP SEQUENCE" : "START SEQUENCE";

                    // Same first-match order rule as the flow controller sub-panels. Unlike that
                    // branch, if no flag is set all rocker editor panels are hidden.
                    if (rv.moveToAngle_Sq_Visible)
                    {
                        RockerOnePanelShow(RockerMoveToAnglePanel, RockerMoveToAngleButton, "MOVE TO ANGLE", "MOVE TO ANGLE");
                        rv.moveToAngle_Sq_Visible = true;
                    }
                    else if (rv.waitTime_Sq_Visible)
                    {
                        RockerOnePanelShow(RockerWaitTimePanel, RockerWaitTimeButton, "WAIT TIME", "WAIT TIME");
                        rv.waitTime_Sq_Visible = true;
                    }
                    else if (rv.speed_Sq_Visible)
                    {
                        RockerOnePanelShow(RockerSpeedPanel, RockerSpeedButton, "SPEED", "SPEED");
                        rv.speed_Sq_Visible = true;
                    }
                    else if (rv.loop_Sq_Visible)
                    {
                        RockerOnePanelShow(RockerLoopPanel, RockerLoopButton, "LOOP", "LOOP");
                        rv.loop_Sq_Visible = true;
                    }
                    else if (rv.copyStep_Sq_Visible)
                    {
                        RockerOnePanelShow(RockerCopyStepPanel, RockerCopyStepButton, "COPY STEP", "COPY STEP");
                        rv.copyStep_Sq_Visible = true;
                    }
                    else
                    {
                        RockerAllPanelsHide();
                    }

                    // Only values 0 and 2 are handled. Any other panelSelected value leaves both
                    // rocker panels as they were.
                    if (rv.panelSelected == 0)
                    {
                        RockerControlPanel.IsVisible = true;
                        RockerSequencePanel.IsVisible = false;
                        ProgramButton.Text = "SEQUENCE";
                    }
                    else if (rv.panelSelected == 2)
                    {
                        RockerControlPanel.IsVisible = false;
                        RockerSequencePanel.IsVisible = true;
                        ProgramButton.Text = "HOME";
                    }

                    UpdateLEDs();
                }
                else
                {
                    TitleLabel.IsVisible = true;
                    TitleLabel.Text = "DEVICE CONTROLLER";
                    BatteryIcon.IsVisible = false;
                    BatteryLabel.IsVisible = false;

                    ProgramButton.IsVisible = true;
                    SetPlotNavigationVisible(true); // UNDEFINED: plot navigation shown again
                    Grid.SetColumnSpan(ProgramButton, 1);
                    Grid.SetColumn(PlotButtonContainer, 2);
                    Grid.SetColumnSpan(PlotButtonContainer, 1);
                    SequenceIndicatorLED.IsVisible = false;
                    SaveDataIndicatorLED.IsVisible = false;
                    SequenceIndicatorLEDName.IsVisible = false;
                    SaveDataIndicatorLEDName.IsVisible = false;
                    HideAllMainPanels();
                }

                // Runs for every tab with a valid number, whatever its device type.
                SyncHistoryBusyIndicatorForCurrentDevice();
            }
        }

        /// <summary>
        /// Toggles between the control view and the sequence view for the current tab.
        /// </summary>
        private void SequenceButtonClicked(object sender, EventArgs e)
        {
            // Does nothing when the tab has no connected device. Biosensor tabs also fall through
            // without any effect.
            if (!bluetooth[currentDevice].bluetoothConnected) return;

            if (bluetooth[currentDevice].deviceType == 0)
            {
                HideAllMainPanels();
                var v = flowcontrollerVariables[currentDevice];
                // The toggle works on _isSequenceActive, not on which panel is visible. Opening
                // the plot view clears this flag, so the next press from the plot always opens the
                // sequence panel.
                v._isSequenceActive = !v._isSequenceActive;

                if (v._isSequenceActive)
                {
                    v.panelSelected = 2;
                    // The sequence and plot views replace each other, so the plotting flag is
                    // cleared. This keeps PlotButtonClicked's next toggle opening the plot rather
                    // than closing it.
                    v._isPlottingViewActive = false;
                    HideAllMainPanels();
                    SequencePanel.IsVisible = true;
                    ProgramButton.Text = "HOME";
                    PlotButton.Text = "PLOT";
                }
                else
                {
                    v.panelSelected = 0;
                    HideAllMainPanels();
                    ControlPanel.IsVisible = true;
                    ProgramButton.Text = "SEQUENCE";
                    PlotButton.Text = "PLOT";
                }
            }
            else if (bluetooth[currentDevice].deviceType == 2)
            {
                HideAllMainPanels();
                var v = rockerVariables[currentDevice];
                v._isSequenceActive = !v._isSequenceActive;

                if (v._isSequenceActive)
                {
                    v.panelSelected = 2;
                    RockerControlPanel.IsVisible = false;
                    RockerSequencePanel.IsVisible = true;
                    ProgramButton.Text = "HOME";
                }
                else
                {
                    v.panelSelected = 0;
                    RockerSequencePanel.IsVisible = false;
                    RockerControlPanel.IsVisible = true;
                    ProgramButton.Text = "SEQUENCE";
                }
            }
        }

        /// <summary>
        /// Toggles the plot view. For flow controllers the toggle follows _isPlottingViewActive;
        /// for biosensors it follows panelSelected.
        /// </summary>
        private void PlotButtonClicked(object sender, EventArgs e)
        {
            if (!bluetooth[currentDevice].bluetoothConnected)
            {
                // The alert is not awaited, so the handler returns while it is still on screen.
                DisplayAlert("No Device", "No connected device in this tab", "OK");
                return;
            }

            if (bluetooth[currentDevice].deviceType == 0)
            {
                // Plot toggling is blocked while history data is being received for this tab.
                if (flowcontrollerVariables[currentDevice]._isReceivingHistory) return;

                var v = flowcontrollerVariables[currentDevice];
                v._isPlottingViewActive = !v._isPlottingViewActive;

                if (v._isPlottingViewActive)
                {
                    v.panelSelected = 1;
                    v._isSequenceActive = false;
                    HideAllMainPanels();
                    PlotPanel.IsVisible = true;
                    ProgramButton.Text = "SEQUENCE";
                    PlotButton.Text = "HOME";
                    // Zoom button visuals are refreshed before drawing. Clearing both stored
                    // limits makes the first draw auto-fit the axes.
                    UpdateAllZoomButtonVisuals();
                    v._flowHasStoredLimits = false;
                    v._voltageHasStoredLimits = false;
                    UpdatePlots();
                }
                else
                {
                    v.panelSelected = 0;
                    HideAllMainPanels();
                    ControlPanel.IsVisible = true;
                    ProgramButton.Text = "SEQUENCE";
                    PlotButton.Text = "PLOT";
                }
            }
            else if (bluetooth[currentDevice].deviceType == 1)
            {
                var v = biosensorVariables[currentDevice];
                // Only 1 maps to 0; any other value, including 2, switches to the plot view.
                v.panelSelected = (v.panelSelected == 1) ? 0 : 1;
                HideAllMainPanels();

                if (v.panelSelected == 1)
                {
                    BiosensorPlotPanel.IsVisible = true;
                    // Both channel limits are cleared so the plot re-fits to current data each
                    // time it is opened.
                    v._ch1HasStoredLimits = false;
                    v._ch2HasStoredLimits = false;
                    UpdateBiosensorPlots();
                }
                else
                {
                    BiosensorControlPanel.IsVisible = true;
                }

                PlotButton.Text = v.panelSelected == 1 ? "HOME" : "PLOT";
            }
        }

        /// <summary>
        /// Adjusts the title font size and logo height to the platform and orientation each time
        /// the page is resized, then re-applies plot padding.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // WinUI is checked before idiom, so desktop windows always get the large title
            // whatever their shape. Tablets get it only in landscape (width > height).
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                TitleLabel.FontSize = 36;
                LogoHome.HeightRequest = 60;
            }
            else if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                if (width > height)
                {
                    TitleLabel.FontSize = 36;
                    LogoHome.HeightRequest = 60;
                }
                else
                {
                    TitleLabel.FontSize = 24;
                    LogoHome.HeightRequest = 50;
                }
            }
            else if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            {
                // Phones get the same size in both orientations; the two branches are identical.
                if (width > height)
                {
                    TitleLabel.FontSize = 24;
                    LogoHome.HeightRequest = 50;
                }
                else
                {
                    TitleLabel.FontSize = 24;
                    LogoHome.HeightRequest = 50;
                }
            }
            else
            {
                TitleLabel.FontSize = 24;
                LogoHome.HeightRequest = 50;
            }

            // Guards against a size pass that runs before the plot views exist.
            if (FlowPlotView != null && VoltagePlotView != null)
            {
                var padding = GetPlotPadding();
                FlowPlotView.Plot.Layout.Fixed(padding);
                VoltagePlotView.Plot.Layout.Fixed(padding);

                // The refresh is posted to the main thread so it runs after the current layout
                // pass, with the new fixed padding already applied.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FlowPlotView.Refresh();
                    VoltagePlotView.Refresh();
                });
            }
        }

        // ------------------------------------------------------------
        // UI-TRIGGERED METHODS
        // ------------------------------------------------------------

        private async void StartButton_Clicked(object sender, EventArgs e)
        {
            // Flips run state, shows the new label, then sends the whole state object for this
            // tab. The same pattern is used by the next three handlers.
            var v = flowcontrollerVariables[currentDevice];
            v.onOff = !v.onOff;
            UpdateButtonVisual(StartButton, v.onOff, "STOP", "START");
            await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
        }

        private async void RegulationButton_Clicked(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            v.autoManual = !v.autoManual;
            UpdateButtonVisual(RegulationButton, v.autoManual, "REGULATION ON", "REGULATION OFF");
            await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
        }

        private async void PurgeButton_Clicked(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            v.purge = !v.purge;
            UpdateButtonVisual(PurgeButton, v.purge, "PURGING", "PURGE");
            await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
        }

        /// <summary>
        /// The save toggle is allowed only while no SD card error is flagged. Otherwise an awaited
        /// alert is shown and the state is not changed.
        /// </summary>
        private async void SaveDataButton_Clicked(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            if (!v.sdError)
            {
                v.sd = !v.sd;
                UpdateButtonVisual(SaveDataButton, v.sd, "SAVING...", "SAVE DATA");
                // The LEDs are refreshed because the save-data LED reflects v.sd.
                UpdateLEDs();
                await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
            }
            else
            {
                await DisplayAlert("SD Card Error", "An error with the SD card was detected. Please check the SD card and try again.", "OK");
            }
        }

        private async void FlowSPEntry_Completed(object sender, EventArgs e)
        {
            // Editing ends here, so the editing flag is cleared before the entry text is stored.
            _userIsEditingFlowSP = false;
            var v = flowcontrollerVariables[currentDevice];
            // The raw entry text is stored and sent without parsing or range checks.
            v.flowSPStr = ((Entry)sender).Text;
            // One exact entry text also shows an alert, which is not awaited. The state is still
            // sent.
            if (v.flowSPStr == "29,06")
            {
                DisplayAlert("You've found the Love Easter Egg!", "💖 Cheers to love and happiness! 💍🎉💐", "Close");
            }
            await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
        }

        private async void VoltageEntry_Completed(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            // Voltage is applied only with regulation off. This matches VoltageEntry being
            // read-only while autoManual is true.
            if (!v.autoManual)
            {
                _userIsEditingVoltage = false;
                v.voltageStr = ((Entry)sender).Text;
                // Parsing uses the current culture. Values above 150 are clamped and the entry is
                // rewritten: for example, "180" becomes "150". Text that does not parse is kept as
                // typed and still sent.
                if (double.TryParse(v.voltageStr, out double val))
                {
                    if (val > 150) val = 150;
                    // Re-formatting also normalizes text that did parse, so "075" becomes "75".
                    v.voltageStr = val.ToString();
                    ((Entry)sender).Text = v.voltageStr;
                }
                // The state is marked as changed before it is sent.
                v.changedState = true;
                if (v.voltageStr == "42")
                {
                    DisplayAlert("You've discovered the Easter Egg about the meaning of life 🌌", "The supercomputer Deep Thought spent 7.5 million years to find the answer... it was 42. 🤯", "Close");
                }
                await SendFCStateImmediateAsync(v, bluetooth[currentDevice]);
            }
        }

        /// <summary>
        /// Returns the flow plot to auto-scale. It redraws only if the plot view is open and the
        /// tab is connected; otherwise the next plot opening picks up the change.
        /// </summary>
        private void OnResetFlowZoom_Clicked(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            v._flowAutoScale = true;
            v._flowHasStoredLimits = false;
            FlowInfoOverlay.IsVisible = false;
            UpdateZoomButtonVisual(ResetFlowZoomButton, true);

            if (v._isPlottingViewActive && bluetooth[currentDevice].bluetoothConnected) UpdatePlots();
        }

        /// <summary>
        /// Voltage plot counterpart of the flow zoom reset.
        /// </summary>
        private void OnResetVoltageZoom_Clicked(object sender, EventArgs e)
        {
            var v = flowcontrollerVariables[currentDevice];
            v._voltageAutoScale = true;
            v._voltageHasStoredLimits = false;
            VoltageInfoOverlay.IsVisible = false;
            UpdateZoomButtonVisual(ResetVoltageZoomButton, true);

            if (v._isPlottingViewActive && bluetooth[currentDevice].bluetoothConnected) UpdatePlots();
        }
    }
}
