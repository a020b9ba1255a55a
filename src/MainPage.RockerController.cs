using Microsoft.Maui.ApplicationModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        public async void BLERockerCommunication(rockerDataVariables var, bluetoothVariables ble)
        {
            try
            {
                // The early returns leave the on-screen label unchanged.
                if (ble._rcCharacteristic is null)
                {
                    var.text = GetTimeNow() + ": No Characteristic selected.";
                    return;
                }

                if (!ble._rcCharacteristic.CanRead)
                {
                    var.text = GetTimeNow() + ": Characteristic does not support read.";
                    return;
                }

                // Get device index for this ROCKER variable
                int deviceIdx = Array.IndexOf(rockerVariables, var);

                var Rocker_rc_Data = await ble._rcCharacteristic.ReadAsync();

                string Rocker_data_received = "";
                // NewLine is appended so the split below always has a line terminator. Empty
                // entries are dropped.
                Rocker_data_received += Encoding.UTF8.GetString(Rocker_rc_Data.data, 0, Rocker_rc_Data.data.Length) + Environment.NewLine;

                // Only the first line of the message is processed
                var lines = Rocker_data_received.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // An empty packet returns without updating the status text.
                if (lines.Length == 0)
                    return;

                string firstLine = lines[0];

                // Check if this is a sequence data response (starts with "S|")
                if (firstLine.StartsWith("S|"))
                {
                    string responseData = firstLine.Substring(2); // Remove "S|" prefix
                    // Clearing the flag keeps the XEQ query below from re-requesting a sequence
                    // that has just arrived.
                    var.sendXEQ = false;
                    // Awaited so the steps are in the list before the running state and button
                    // change.
                    await ProcessReceivedSequenceAsync(var, responseData);

                    // Update UI state for Rocker
                    if (!var._isSequenceRunning)
                    {
                        var._isSequenceRunning = true;
                        // The running flag is set for every device, but the button reflects only
                        // the device on screen.
                        if (deviceIdx == currentDevice)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                RockerStartStopSequenceButton.Text = "STOP SEQUENCE"; // Rocker uses different button
                                UpdateLEDs();
                            });
                        }
                    }

                    // Returning skips status parsing and the UI update for this packet.
                    var.text = GetTimeNow() + ": Sequence received";
                    return; // Don't process as data status
                }

                // ROCKER status codes:
                // T = Total angle
                // A = Angle
                // R = RPM
                // Q = Sequence saved flag
                // E = Execution progress (current/total) => E1/30
                // L = Loop iteration progress => L1
                // W = Wait time remaining => W90

                var addressValues = firstLine.Split(';', StringSplitOptions.RemoveEmptyEntries);
                // These defaults stand when a field is missing, so a packet without a Q field
                // counts as "no sequence saved" and stops a sequence the app believes is running.
                bool hasSequenceSaved = false;
                int currentExecutionStep = -1;
                string executionProgress = "";
                double waitTimeRemaining = 0;
                int loopProgress = 0;

                foreach (string addressValue in addressValues)
                {
                    if (addressValue.StartsWith("T")) // Total angle
                    {
                        // A failed parse leaves 0, so a malformed T field moves the angle to 0.
                        double.TryParse(addressValue.Substring(1), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out double receivedValue);
                        var.currentAngle = receivedValue;
                    }
                    else if (addressValue.StartsWith("A", StringComparison.OrdinalIgnoreCase)) // Angle
                    {
                        // The decimal point becomes a comma for the entry field, e.g. A12.5 gives
                        // "12,5". The T value is parsed with the invariant culture instead. The T
                        // branch is checked first, and A and R also accept lower case.
                        var.angleStr = addressValue.Length > 1
                            ? addressValue.Substring(1).Trim().Replace('.', ',')
                            : string.Empty;
                    }
                    else if (addressValue.StartsWith("R", StringComparison.OrdinalIgnoreCase)) // RPM
                    {
                        var.rpmStr = addressValue.Length > 1
                            ? addressValue.Substring(1).Trim().Replace('.', ',')
                            : string.Empty;
                    }
                    else if (addressValue.StartsWith("Q")) // Sequence saved flag
                    {
                        // Only exactly "1" counts as saved. A bare "Q" or any other value means
                        // not saved.
                        hasSequenceSaved = addressValue.Substring(1) == "1";
                    }
                    else if (addressValue.StartsWith("E")) // Execution progress (current/total)
                    {
                        // E1/30 = step 1 execution, has sequence with 30 steps
                        string execData = addressValue.Substring(1);
                        int slashIndex = execData.IndexOf('/');
                        // slashIndex > 0 needs at least one character before '/'. E3/30 gives step
                        // index 2 and total "30". E0/0 records that there is no sequence and
                        // leaves currentExecutionStep at -1.
                        if (slashIndex > 0)
                        {
                            if (int.TryParse(execData.Substring(0, slashIndex), out int current) &&
                                int.TryParse(execData.Substring(slashIndex + 1), out int total))
                            {
                                // E0/0 reports that no sequence is saved
                                var.deviceHasSequence = total > 0;

                                // If total > 0, there's a sequence saved in the device
                                var._expectedSequenceSteps = total;

                                if (total > 0)
                                {
                                    // E0/30 yields -1, so no step is highlighted.
                                    currentExecutionStep = current - 1; // E1/30 means step 1 (0-indexed = 0)
                                    executionProgress = total.ToString();
                                }
                            }
                        }
                    }
                    else if (addressValue.StartsWith("L")) // Loop iteration progress
                    {
                        // L1 = loop iteration 1 (indicates device is executing loops)
                        int.TryParse(addressValue.Substring(1), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out loopProgress);
                    }
                    else if (addressValue.StartsWith("W")) // Wait time remaining
                    {
                        // W90 = 90 seconds remaining
                        double.TryParse(addressValue.Substring(1), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out waitTimeRemaining);
                    }
                }

                // Synchronize sequence running state
                if (hasSequenceSaved && !var._isSequenceRunning)
                {
                    // Device has sequence but PC doesn't know, update UI
                    var._isSequenceRunning = true;
                    if (deviceIdx == currentDevice)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            RockerStartStopSequenceButton.Text = "STOP SEQUENCE";
                            UpdateLEDs();
                        });
                    }

                    // Query the complete sequence only after this confirmation when the sequence was saved
                    if (hasSequenceSaved)
                    {
                        var.sendXEQ = true;
                    }
                }

                // PC has sequence running but device doesn't, stop it
                else if (!hasSequenceSaved && var._isSequenceRunning)
                {
                    var._isSequenceRunning = false;
                    // A step of -1 keeps the next progress update from fast-forwarding through
                    // earlier steps.
                    var._currentSequenceStep = -1;

                    // Step texts are reset for any device. Only the button and LEDs depend on the
                    // device being the current one.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Reset sequence steps
                        for (int i = 0; i < var.SequenceSteps.Count; i++)
                        {
                            var step = var.SequenceSteps[i];
                            string cleanBase = step.BaseText;
                            // This removes the two-character marker, then any " (…)" progress that
                            // does not start the text.
                            if (cleanBase.StartsWith("► ")) cleanBase = cleanBase.Substring(2);
                            else if (cleanBase.StartsWith("  ")) cleanBase = cleanBase.Substring(2);

                            // Remove any existing progress
                            int parenIndex = cleanBase.IndexOf(" (");
                            if (parenIndex > 0) cleanBase = cleanBase.Substring(0, parenIndex);

                            step.BaseText = cleanBase;
                            step.Progress = "";
                        }
                        // Clearing the cache forces the next progress update to rewrite every
                        // step.
                        var._lastStepVisualState.Clear();

                        if (deviceIdx == currentDevice)
                        {
                            RockerStartStopSequenceButton.Text = "START SEQUENCE";
                            UpdateLEDs();
                        }
                    });
                }

                // If sequence needs to be queried (initial load or PC changed)
                if (hasSequenceSaved && var.sendXEQ)
                {
                    try
                    {
                        byte[] seqCommand = Encoding.UTF8.GetBytes("XEQ;");
                        await ble._rcCharacteristic.WriteAsync(seqCommand);

                        // Accumulate response chunks until we have all expected steps
                        string accumulatedSeq = "";
                        int expectedSteps = var._expectedSequenceSteps;
                        int retryCount = 0;

                        // Every pass increments retryCount, either at the skip branch or after an
                        // incomplete chunk, so there are at most 10 reads about 100 ms apart. If
                        // they run out, sendXEQ stays true and the query is sent again on a later
                        // status packet.
                        while (retryCount < 10) // Up to 1 second timeout
                        {
                            await Task.Delay(100);
                            var seqResponse = await ble._rcCharacteristic.ReadAsync();
                            // Chunks are trimmed and joined with nothing between them, so step
                            // boundaries come only from '|' in the data.
                            string seqData = Encoding.UTF8.GetString(seqResponse.data, 0, seqResponse.data.Length).Trim();

                            if (seqData.StartsWith("S|"))
                            {
                                // First chunk with prefix
                                accumulatedSeq = seqData.Substring(2);
                            }
                            else if (!string.IsNullOrEmpty(accumulatedSeq) &&
                                     !seqData.StartsWith("V") && !seqData.StartsWith("P"))
                            {
                                // Continuation chunk (not V or P monitoring data)
                                accumulatedSeq += seqData;
                            }
                            else
                            {
                                // Not our data yet, retry
                                retryCount++;
                                continue;
                            }

                            // Check if we have all expected steps
                            var steps = accumulatedSeq.Split('|', StringSplitOptions.RemoveEmptyEntries);
                            // Only steps that convert to non-empty display text are counted, the
                            // same rule ProcessReceivedSequenceAsync uses when numbering steps, so
                            // the count matches the list that gets built.
                            int receivedSteps = steps.Count(s => !string.IsNullOrWhiteSpace(ConvertRockerDeviceFormatToDisplay(s.Trim())));

                            // If no positive step total has been recorded (no E field, or E0/0),
                            // the first chunk is accepted as complete; otherwise chunks are
                            // collected until the count is reached.
                            if (expectedSteps <= 0 || receivedSteps >= expectedSteps)
                            {
                                // We have all the data, process it
                                var.sendXEQ = false;

                                await ProcessReceivedSequenceAsync(var, accumulatedSeq);

                                // Update UI and state
                                if (!var._isSequenceRunning)
                                {
                                    var._isSequenceRunning = true;
                                }
                                if (deviceIdx == currentDevice)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        RockerStartStopSequenceButton.Text = "STOP SEQUENCE";
                                        UpdateLEDs();
                                    });
                                }

                                var.text = GetTimeNow() + $": Sequence received ({receivedSteps} steps)";
                                // Returning here skips execution progress and the label update for
                                // this packet, and firstCommunication is not cleared.
                                return;
                            }

                            retryCount++;
                        }
                    }
                    catch (Exception)
                    {
                        // Query failed, may retry on next status update
                    }
                }

                // Process execution progress visual feedback
                if (hasSequenceSaved && currentExecutionStep >= 0)
                {
                    // Apply any pending execution step if sequence is now loaded
                    if (var.SequenceSteps.Count == 0)
                    {
                        // Store execution step for later application after sequence loads
                        ble.pendingExecutionStep = currentExecutionStep;
                        // No steps are loaded yet, so there is nothing to highlight. The step is
                        // kept on ble instead.
                        ble.pendingExecutionProgress = executionProgress;
                    }
                    else if (ble.pendingExecutionStep >= 0)
                    {
                        // The step stored while the list was empty is not used. The step from this
                        // packet is shown, and the pending values are cleared.
                        string progress = "";
                        // Determine progress to display
                        if (waitTimeRemaining > 0)
                        {
                            // Wait time takes precedence over loop progress. The cast truncates,
                            // so W89.7 shows 89.
                            int seconds = (int)waitTimeRemaining;
                            progress = seconds.ToString();
                        }
                        else if (loopProgress > 0)
                        {
                            progress = loopProgress.ToString();
                        }

                        UpdateSequenceExecutionVisual(var, currentExecutionStep, progress, loopProgress);

                        // Clear pending values
                        ble.pendingExecutionStep = -1;
                        ble.pendingExecutionProgress = "";
                    }
                    else
                    {
                        string progress = "";
                        // Determine progress to display
                        if (waitTimeRemaining > 0)
                        {
                            int seconds = (int)waitTimeRemaining;
                            progress = seconds.ToString();
                        }
                        else if (loopProgress > 0)
                        {
                            progress = loopProgress.ToString();
                        }

                        UpdateSequenceExecutionVisual(var, currentExecutionStep, progress, loopProgress);
                    }
                }

                // Update UI
                var.text = GetTimeNow() + ": " + Rocker_data_received;
                // Status text is stored for every device. The label and entries change only when
                // this connection belongs to the device on screen.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (ble == bluetooth[currentDevice])
                    {
                        labelBLECommunication.Text = rockerVariables[currentDevice].text;

                        if (ble.firstCommunication)
                        {
                            RockerAngleEntry.Text = var.angleStr;
                            RockerRpmEntry.Text = var.rpmStr;
                            UpdateLEDs();
                        }

                        // Rounded away from zero: 12.5 shows 13 and -12.5 shows -13.
                        RockerPosLabel.Text = Math.Round(var.currentAngle, MidpointRounding.AwayFromZero).ToString("0");
                    }
                });
                ble.firstCommunication = false;
            }
            catch
            {
                // Any failure during the exchange only records this text. No UI element is
                // updated.
                var.text = GetTimeNow() + ": Error receiving BLE data";
            }
        }

        /// <summary>
        /// Sends ROCKER command immediately (used before sequence starts to avoid delay)
        /// </summary>
        private async Task SendRockerStateImmediateAsync(rockerDataVariables v, bluetoothVariables ble)
        {
            // While another exchange holds the flag, nothing is written and changedState is set
            // instead.
            if (ble._isCommunicating)
            {
                v.changedState = true;
                return;
            }

            // Set before the await and cleared in finally, so a failed write cannot leave it set.
            ble._isCommunicating = true;

            try
            {
                // A missing or non-writable characteristic sends nothing and does not set
                // changedState.
                if (ble._rcCharacteristic != null && ble._rcCharacteristic.CanWrite)
                {
                    // Format ROCKER command: M;angle;RPM;tareAngle;
                    v.text2send = $"M;{v.angle};{v.rpm};{(v.tareAngle ? 1 : 0)};";
                    byte[] Rocker_data_send = Encoding.UTF8.GetBytes(v.text2send);

                    await ble._rcCharacteristic.WriteAsync(Rocker_data_send);
                    // Cleared only after a successful write. On an exception the tare flag stays
                    // set and changedState is raised.
                    v.tareAngle = false; // Reset tare angle flag after sending
                }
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

        private void RockerAllPanelsHide()
        {
            rockerDataVariables v = rockerVariables[currentDevice];

            RockerMoveToAnglePanel.IsVisible = false;
            RockerWaitTimePanel.IsVisible = false;
            RockerSpeedPanel.IsVisible = false;
            RockerLoopPanel.IsVisible = false;
            RockerCopyStepPanel.IsVisible = false;

            v.moveToAngle_Sq_Visible = false;
            v.waitTime_Sq_Visible = false;
            v.speed_Sq_Visible = false;
            v.loop_Sq_Visible = false;
            v.copyStep_Sq_Visible = false;

            UpdateButtonVisual(RockerMoveToAngleButton, false, "MOVE TO ANGLE", "MOVE TO ANGLE");
            UpdateButtonVisual(RockerWaitTimeButton, false, "WAIT TIME", "WAIT TIME");
            UpdateButtonVisual(RockerSpeedButton, false, "SPEED", "SPEED");
            UpdateButtonVisual(RockerLoopButton, false, "LOOP", "LOOP");
            UpdateButtonVisual(RockerCopyStepButton, false, "COPY STEP", "COPY STEP");
        }

        private void RockerOnePanelShow(
            View panel,
            Button button,
            string activeText,
            string inactiveText)
        {
            // All panels are hidden first so exactly one is visible. The stored visibility flag of
            // the shown panel stays false.
            RockerAllPanelsHide();
            panel.IsVisible = true;
            UpdateButtonVisual(button, true, activeText, inactiveText);
        }

        private void UpdateSequenceExecutionVisual(rockerDataVariables v, int stepIndex, string progress, int loopIteration = 0)
        {
            // Out-of-range indexes, including -1, leave the list untouched.
            if (stepIndex < 0 || stepIndex >= v.SequenceSteps.Count)
                return;

            // Find if this is execution within a loop by checking if a Loop step appears after this
            int loopIndicatorStepIndex = -1;
            string loopDisplay = "";

            // This finds the first Loop step after the current step whose range covers it. For
            // example, index 2 with "Loop from Step 2, 3 times" at index 5 and iteration 1 marks
            // index 5 with " (1/3)".
            if (loopIteration > 0)
            {
                // Have a loop iteration, check if there's a Loop step after this step
                for (int i = stepIndex + 1; i < v.SequenceSteps.Count; i++)
                {
                    string stepText = v.SequenceSteps[i].BaseText;
                    if (stepText.StartsWith("► ")) stepText = stepText.Substring(2);
                    else if (stepText.StartsWith("  ")) stepText = stepText.Substring(2);

                    int parenIdx = stepText.IndexOf(" (");
                    if (parenIdx > 0) stepText = stepText.Substring(0, parenIdx);

                    if (stepText.Contains("Loop from Step"))
                    {
                        var loopMatch = System.Text.RegularExpressions.Regex.Match(stepText, @"Loop from Step (\d+), (\d+) times");
                        if (loopMatch.Success &&
                            int.TryParse(loopMatch.Groups[1].Value, out int loopStartStep) &&
                            int.TryParse(loopMatch.Groups[2].Value, out int totalLoopTimes))
                        {
                            // Check if current execution step is within loop bounds
                            if (stepIndex >= loopStartStep - 1 && stepIndex < i)
                            {
                                loopIndicatorStepIndex = i;
                                loopDisplay = $" ({loopIteration}/{totalLoopTimes})";
                                break;
                            }
                        }
                    }
                }
            }

            // Build dictionary of new visual states
            var newVisualStates = new System.Collections.Generic.Dictionary<int, string>();

            for (int i = 0; i < v.SequenceSteps.Count; i++)
            {
                string stepText = v.SequenceSteps[i].BaseText;

                if (stepText.StartsWith("► ")) stepText = stepText.Substring(2);
                else if (stepText.StartsWith("  ")) stepText = stepText.Substring(2);

                int parenIndex = stepText.IndexOf(" (");
                if (parenIndex > 0) stepText = stepText.Substring(0, parenIndex);

                string prefix = "  ";
                string stepProgress = "";

                // Highlight the current execution step
                if (i == stepIndex)
                {
                    prefix = "► ";

                    // Format progress based on step type
                    if (stepText.Contains("Wait"))
                    {
                        // WAIT_TIME with h/min/s: progress is seconds remaining
                        if (stepText.Contains("h") || stepText.Contains("min") || stepText.Contains("s"))
                        {
                            if (int.TryParse(progress, out int secondsRemaining))
                            {
                                // 3725 seconds gives 01:02:05.
                                int hours = secondsRemaining / 3600;
                                int minutes = (secondsRemaining % 3600) / 60;
                                int secs = secondsRemaining % 60;
                                // Format as: Step X: Wait 10s (00:00:04)
                                stepProgress = $" ({hours:D2}:{minutes:D2}:{secs:D2})";
                            }
                        }
                        // Old WAIT variant without h/min/s suffix: don't display anything
                    }

                    if (stepText.Contains("Loop from Step"))
                    {
                        // Extract total loop count
                        // Format: "Loop from Step X, Y times"
                        var loopMatch = System.Text.RegularExpressions.Regex.Match(stepText, @"Loop from Step (\d+), (\d+) times");
                        if (loopMatch.Success &&
                            int.TryParse(loopMatch.Groups[2].Value, out int totalTimes) &&
                            loopIteration > 0)
                        {
                            stepProgress = $" ({loopIteration}/{totalTimes})";
                        }
                    }
                }
                // Check if this step should show loop progress indicator
                else if (i == loopIndicatorStepIndex)
                {
                    // Show loop progress at the Loop step instead of step title
                    // Format: "Step X: Loop (1/3)"
                    prefix = "► ";
                    stepProgress = loopDisplay;
                }

                // Example: "► Step 3: Wait 10s (00:00:04)". Every other step gets two spaces so
                // the texts line up.
                newVisualStates[i] = prefix + stepText + stepProgress;
            }

            // Update UI only if there are changes
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Check if this is a fast forward (any steps were skipped)
                int previousStep = v._currentSequenceStep;
                // The previous step is read and replaced on the UI thread, so queued updates
                // compare against each other in order.
                v._currentSequenceStep = stepIndex;

                // Apply visual changes
                foreach (var kvp in newVisualStates)
                {
                    int stepIdx = kvp.Key;
                    string newVisualText = kvp.Value;

                    // Only update if this step's visual state has changed
                    if (!v._lastStepVisualState.TryGetValue(stepIdx, out string? previousVisualText) ||
                        previousVisualText != newVisualText)
                    {
                        // Update both text and progress separately for clean display
                        string stepText = newVisualText;
                        string progressText = "";

                        // Split pre-formatted step number, text, and progress for display
                        int parenIndex = newVisualText.IndexOf(" (");
                        // Only the first " (" splits the text. A " (" at position 0 is left in the
                        // step text.
                        if (parenIndex > 0)
                        {
                            stepText = newVisualText.Substring(0, parenIndex);
                            progressText = newVisualText.Substring(parenIndex);
                        }

                        // BaseText keeps the "► " or "  " prefix, which is why every parser of
                        // step text strips two characters before reading it.
                        v.SequenceSteps[stepIdx].BaseText = stepText;
                        v.SequenceSteps[stepIdx].Progress = progressText;
                        v._lastStepVisualState[stepIdx] = newVisualText;
                    }
                }

                // Ensure sequence is marked as running if we're getting execution progress
                if (!v._isSequenceRunning)
                {
                    v._isSequenceRunning = true;
                    // Find initial index for this rocker variable to find device
                    int varIndex = -1;
                    for (int i = 0; i < rockerVariables.Length; i++)
                    {
                        if (rockerVariables[i] == v)
                        {
                            varIndex = i;
                            break;
                        }
                    }
                    if (varIndex == currentDevice)
                    {
                        RockerStartStopSequenceButton.Text = "STOP SEQUENCE";
                        UpdateLEDs();
                    }
                }

                // Fast forward if we're skipping steps (e.g., syncing after connection)
                // Check if the step number increased by more than 1
                if (previousStep >= 0 && stepIndex > previousStep + 1)
                {
                    // Fast forward: execute all skipped steps (full execution to move state variables)
                    for (int i = previousStep + 1; i <= stepIndex; i++)
                    {
                        ExecuteRockerStepVisualOnly(v, i);
                    }
                }
                else
                {
                    // Normal sequential execution: execute this step
                    ExecuteRockerStepVisualOnly(v, stepIndex);
                }
            });
        }

        /// <summary>
        /// Applies a Rocker sequence step to the current device's controls.
        /// Handles "Move to Angle" and "Speed" steps.
        /// </summary>
        private void ExecuteRockerStepVisualOnly(rockerDataVariables v, int stepIndex)
        {
            if (stepIndex < 0 || stepIndex >= v.SequenceSteps.Count)
                return;

            // Callers set _isSequenceRunning before applying steps. Without it, nothing is
            // changed.
            if (!v._isSequenceRunning)
                return;

            // Ensure this runs on the UI thread
            if (!MainThread.IsMainThread)
            {
                // Re-posts itself to the UI thread because it writes to controls.
                MainThread.BeginInvokeOnMainThread(() => ExecuteRockerStepVisualOnly(v, stepIndex));
                return;
            }

            // Get the step text
            string stepText = v.SequenceSteps[stepIndex].BaseText;

            // Remove prefix if present
            if (stepText.StartsWith("► ")) stepText = stepText.Substring(2);
            else if (stepText.StartsWith("  ")) stepText = stepText.Substring(2);

            // Remove progress indicator for parsing
            int parenIndex = stepText.IndexOf(" (");
            if (parenIndex > 0)
                stepText = stepText.Substring(0, parenIndex);

            // Parse step text (format: "Step X: action")
            string[] parts = stepText.Split(": ", StringSplitOptions.RemoveEmptyEntries);
            // "Step 3: Move to Angle 45°" gives "Move to Angle 45°" in parts[1]. Text after a
            // further ": " is ignored.
            if (parts.Length < 2)
                return;

            string action = parts[1].Trim();

            // Only the current device is updated
            int varIndex = Array.IndexOf(rockerVariables, v);
            // Neither the device state nor the controls of other devices are changed here.
            if (varIndex != currentDevice)
                return;

            // ROCKER-specific step types

            // MOVE TO ANGLE - "Step X: Move to Angle Y°"
            var moveToAngleMatch = Regex.Match(action, @"Move\s*to\s*Angle\s*(-?\d+(?:[.,]\d+)?)\s*[°º]", RegexOptions.IgnoreCase);
            if (moveToAngleMatch.Success)
            {
                // Both decimal separators are accepted. "12,5" becomes 12.5, rounds away from zero
                // to 13, and is then limited to ±MaxAngle.
                var value = moveToAngleMatch.Groups[1].Value.Replace(',', '.');
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double angle))
                {
                    int angleInt = (int)Math.Round(angle, MidpointRounding.AwayFromZero);
                    angleInt = Math.Clamp(angleInt, -MaxAngle, MaxAngle);

                    // Update device state
                    v.angle = angleInt;

                    RockerAngleEntry.Text = angleInt.ToString(CultureInfo.InvariantCulture);
                    RockerAngleSlider.Value = angleInt;
                }

                return;
            }

            // Set Speed - "Step X: Set Speed Y RPM"
            var setSpeedMatch = Regex.Match(action, @"Speed\s*(\d+)\s*RPM", RegexOptions.IgnoreCase);
            if (setSpeedMatch.Success)
            {
                if (int.TryParse(setSpeedMatch.Groups[1].Value, out int rpm))
                {
                    // RPM is limited to 1..15, so 20 becomes 15.
                    rpm = Math.Clamp(rpm, 1, 15);

                    // Update device state
                    v.rpm = rpm;

                    RockerRpmEntry.Text = rpm.ToString(CultureInfo.InvariantCulture);
                    RockerRpmSlider.Value = rpm;
                }

                return;
            }
        }

        /// <summary>
        /// Processes sequence data received directly from Rocker device
        /// </summary>
        private async Task ProcessReceivedSequenceAsync(rockerDataVariables v, string sequenceData)
        {
            string[] steps = sequenceData.Split('|', StringSplitOptions.RemoveEmptyEntries);

            // Build list of new steps
            var newSteps = new System.Collections.Generic.List<string>();
            int stepNumber = 1;

            foreach (string step in steps)
            {
                // Convert device format to display format
                string displayCommand = ConvertRockerDeviceFormatToDisplay(step.Trim());
                // Steps that convert to empty text are dropped without taking a number, so
                // numbering stays consecutive.
                if (!string.IsNullOrEmpty(displayCommand))
                {
                    newSteps.Add($"Step {stepNumber}: {displayCommand}");
                    stepNumber++;
                }
            }

            // Load all new steps on UI thread to avoid collection modification during enumeration
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The whole list is replaced on the UI thread. Nothing from the previous list is
                // kept.
                v.SequenceSteps.Clear();

                foreach (var stepText in newSteps)
                {
                    var item = new SequenceStepItem
                    {
                        BaseText = stepText,  // Show only step text, no PC marking
                        Progress = ""
                    };
                    v.SequenceSteps.Add(item);
                }
            });
        }
    }
}
