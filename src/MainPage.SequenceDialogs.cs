/*
 * Builds two full-screen modal pages that let the user tick connected devices and hand the ticked
 * device indexes back to the awaiting caller, and encodes one device's sequence steps into a text
 * command that is written over Bluetooth LE to another device. Both dialogs use the same pattern:
 * a TaskCompletionSource is completed by the first of Cancel, the confirm button or the page
 * disappearing, and only that first result reaches the caller. The device indexes they receive are
 * used directly as positions into the bluetooth and flowcontrollerVariables collections.
 * SendSequenceToDevice reads the display text of each step, strips its decorations and passes the
 * remaining command to ConvertDisplayStepToDeviceFormat before writing.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Runtime.CompilerServices;
using System.Text;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {       
        /// <summary>
        /// Shows a modal list of the given device indexes with every box ticked at the start, and
        /// returns the ticked indexes in the same order as devicesWithSequences when START is
        /// pressed, an empty list if START is pressed with nothing ticked, or null if the user
        /// cancels or the page is dismissed any other way. Each index must be valid for both
        /// flowcontrollerVariables and bluetooth, because the row labels read from both.
        /// </summary>
        private async Task<List<int>> ShowStartAllSequencesDialog(List<int> devicesWithSequences)
        {
            ContentPage selectionPage = new ContentPage
            {
                BackgroundColor = Color.FromArgb("#1A1A1A")
            };

            VerticalStackLayout mainLayout = new VerticalStackLayout
            {
                Padding = 20,
                Spacing = 15
            };

            HorizontalStackLayout header = new HorizontalStackLayout
            {
                Spacing = 15,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalOptions = LayoutOptions.Start
            };

            Image logoImage = new Image
            {
                Source = "solsarex.png",
                HeightRequest = 50,
                WidthRequest = 50,
                VerticalOptions = LayoutOptions.Center
            };

            Label titleLabel = new Label
            {
                Text = "START SEVERAL SEQUENCES",
                TextColor = Colors.White,
                FontSize = 36,
                FontAttributes = FontAttributes.Bold,
                FontFamily = "BebasNeue",
                VerticalOptions = LayoutOptions.Center
            };

            header.Add(logoImage);
            header.Add(titleLabel);
            mainLayout.Add(header);

            Label instructionLabel = new Label
            {
                Text = "SELECT DEVICES",
                TextColor = Colors.White,
                FontSize = 20,
                FontFamily = "BebasNeue",
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            mainLayout.Add(instructionLabel);

            Border deviceSelectionBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#0C2E14"),
                Stroke = Color.FromArgb("#1A642C"),
                StrokeThickness = 2,
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(10),
                },
                Padding = 20
            };

            VerticalStackLayout devicesLayout = new VerticalStackLayout
            {
                Spacing = 10
            };

            CheckBox selectAllCheckbox = new CheckBox
            {
                Color = Color.FromArgb("#1A642C"),
                IsChecked = true  // Start with all selected
            };

            Label selectAllLabel = new Label
            {
                Text = "Select All",
                TextColor = Colors.White,
                FontSize = 16,
                FontFamily = "IBMPlexSans",
                VerticalOptions = LayoutOptions.Center
            };

            HorizontalStackLayout selectAllLayout = new HorizontalStackLayout
            {
                Spacing = 10,
                Margin = new Thickness(0, 0, 0, 15)
            };
            selectAllLayout.Add(selectAllCheckbox);
            selectAllLayout.Add(selectAllLabel);
            devicesLayout.Add(selectAllLayout);

            BoxView separator = new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromArgb("#555555"),
                Margin = new Thickness(0, 0, 0, 15)
            };
            devicesLayout.Add(separator);

            // Pairs each row's checkbox with the device index it stands for, so the confirm
            // handler can map ticked boxes back to indexes without parsing label text.
            List<(CheckBox checkbox, int deviceIndex)> deviceCheckboxes = new List<(CheckBox, int)>();

            foreach (int deviceIndex in devicesWithSequences)
            {
                CheckBox deviceCheckbox = new CheckBox
                {
                    Color = Color.FromArgb("#1A642C"),
                    IsChecked = true  // Start with all selected
                };

                // The step count shown in the row label is read once here, when the page is built,
                // so later changes to the sequence do not update the label.
                int stepCount = flowcontrollerVariables[deviceIndex].SequenceSteps.Count;

                // The label shows the index plus one, so device index 0 appears as "Device 1".
                Label deviceLabel = new Label
                {
                    Text = $"Device {deviceIndex + 1}: {bluetooth[deviceIndex].bleName} ({stepCount} steps)",
                    TextColor = Colors.White,
                    FontSize = 15,
                    FontFamily = "IBMPlexSans",
                    VerticalOptions = LayoutOptions.Center
                };

                HorizontalStackLayout deviceRowLayout = new HorizontalStackLayout
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 5, 0, 5)
                };
                deviceRowLayout.Add(deviceCheckbox);
                deviceRowLayout.Add(deviceLabel);

                devicesLayout.Add(deviceRowLayout);
                deviceCheckboxes.Add((deviceCheckbox, deviceIndex));
            }

            deviceSelectionBorder.Content = devicesLayout;
            mainLayout.Add(deviceSelectionBorder);

            // Handle Select All checkbox changes
            selectAllCheckbox.CheckedChanged += (s, e) =>
            {
                // The link runs one way only: Select All overwrites every row, but unticking a
                // single row never clears Select All. Unticking Select All therefore clears every
                // row, even rows the user ticked on their own.
                foreach (var (checkbox, _) in deviceCheckboxes)
                {
                    checkbox.IsChecked = selectAllCheckbox.IsChecked;
                }
            };

            HorizontalStackLayout buttonsLayout = new HorizontalStackLayout
            {
                Spacing = 15,
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };

            Button btnCancel = new Button
            {
                Text = "CANCEL",
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                FontFamily = "BebasNeue",
                FontSize = 16,
                WidthRequest = 130,
                HeightRequest = 50,
                CornerRadius = 5
            };

            Button btnStartAll = new Button
            {
                Text = "START",
                BackgroundColor = Color.FromArgb("#1A642C"),
                TextColor = Colors.White,
                FontFamily = "BebasNeue",
                FontSize = 16,
                WidthRequest = 130,
                HeightRequest = 50,
                CornerRadius = 5
            };

            buttonsLayout.Add(btnCancel);
            buttonsLayout.Add(btnStartAll);
            mainLayout.Add(buttonsLayout);

            selectionPage.Content = new ScrollView
            {
                Content = mainLayout,
                Padding = new Thickness(10)
            };

            // Completed exactly once; the first of Cancel, START or Disappearing decides the
            // result the caller receives.
            TaskCompletionSource<List<int>> tcs = new TaskCompletionSource<List<int>>();
            // Covers any dismissal that does not go through the buttons. After a button has
            // already set the result, the later Disappearing raised by the pop finds the task
            // completed, so TrySetResult returns false and the button's result stands.
            selectionPage.Disappearing += (s, e) => tcs.TrySetResult(null);

            btnCancel.Clicked += (s, e) =>
            {
                // If the result is already set, for example after a second tap, the handler
                // returns without popping again, so only one page is removed from the modal stack.
                if (!tcs.TrySetResult(null)) return;
                Navigation.PopModalAsync();
            };

            btnStartAll.Clicked += (s, e) =>
            {
                // Reads the checkbox states only at the moment of the click; if no box is ticked
                // this is an empty list, not null, so the caller must handle both cases.
                List<int> selectedDevices = deviceCheckboxes
                    .Where(item => item.checkbox.IsChecked)
                    .Select(item => item.deviceIndex)
                    .ToList();
                if (!tcs.TrySetResult(selectedDevices)) return;
                Navigation.PopModalAsync();
            };

            NavigationPage navPage = new NavigationPage(selectionPage)
            {
                BarBackgroundColor = Color.FromArgb("#1A642C"),
                BarTextColor = Colors.White
            };

            await Navigation.PushModalAsync(navPage);
            // The navigation bar is hidden on the content page after the push, so the page shows
            // only its own header and the bar colours set above are not visible.
            NavigationPage.SetHasNavigationBar(selectionPage, false);

            // The caller stays suspended here until one of the three handlers completes the task.
            return await tcs.Task;
        }

        /// <summary>
        /// Same modal flow as the start dialog, but only currentDeviceIndex starts ticked and the
        /// rows show no step count. It returns the ticked indexes in connectedDevices order, an
        /// empty list if SAVE is pressed with nothing ticked, or null on cancel or dismissal.
        /// </summary>
        private async Task<List<int>> ShowDeviceSelectionDialog(List<int> connectedDevices, int currentDeviceIndex)
        {
            // Create a full-screen page for device selection
            ContentPage selectionPage = new ContentPage
            {
                BackgroundColor = Color.FromArgb("#1A1A1A")
            };

            VerticalStackLayout mainLayout = new VerticalStackLayout
            {
                Padding = 20,
                Spacing = 15
            };

            // Header with logo and title
            HorizontalStackLayout header = new HorizontalStackLayout
            {
                Spacing = 15,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalOptions = LayoutOptions.Start
            };

            Image logoImage = new Image
            {
                Source = "solsarex.png",
                HeightRequest = 50,
                WidthRequest = 50,
                VerticalOptions = LayoutOptions.Center
            };

            Label titleLabel = new Label
            {
                Text = "SAVE SEQUENCE",
                TextColor = Colors.White,
                FontSize = 36,
                FontAttributes = FontAttributes.Bold,
                FontFamily = "BebasNeue",
                VerticalOptions = LayoutOptions.Center
            };

            header.Add(logoImage);
            header.Add(titleLabel);
            mainLayout.Add(header);

            // Instructions
            Label instructionLabel = new Label
            {
                Text = "SELECT DEVICES",
                TextColor = Colors.White,
                FontSize = 20,
                FontFamily = "BebasNeue",
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };
            mainLayout.Add(instructionLabel);

            // Device selection with checkboxes
            Border deviceSelectionBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#0C2E14"),
                Stroke = Color.FromArgb("#1A642C"),
                StrokeThickness = 2,
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(10),
                },
                Padding = 20
            };

            VerticalStackLayout devicesLayout = new VerticalStackLayout
            {
                Spacing = 10
            };

            // Starts unticked here, unlike the start dialog, because only the current device is
            // preselected below.
            CheckBox selectAllCheckbox = new CheckBox
            {
                Color = Color.FromArgb("#1A642C")
            };

            Label selectAllLabel = new Label
            {
                Text = "Select All",
                TextColor = Colors.White,
                FontSize = 16,
                FontFamily = "IBMPlexSans",
                VerticalOptions = LayoutOptions.Center
            };

            HorizontalStackLayout selectAllLayout = new HorizontalStackLayout
            {
                Spacing = 10,
                Margin = new Thickness(0, 0, 0, 15)
            };
            selectAllLayout.Add(selectAllCheckbox);
            selectAllLayout.Add(selectAllLabel);
            devicesLayout.Add(selectAllLayout);

            // Add separator line
            BoxView separator = new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromArgb("#555555"),
                Margin = new Thickness(0, 0, 0, 15)
            };
            devicesLayout.Add(separator);
            List<(CheckBox checkbox, int deviceIndex)> deviceCheckboxes = new List<(CheckBox, int)>();

            foreach (int deviceIndex in connectedDevices)
            {
                // Only the row whose index equals currentDeviceIndex starts ticked; if
                // currentDeviceIndex is not in connectedDevices, every row starts unticked.
                CheckBox deviceCheckbox = new CheckBox
                {
                    Color = Color.FromArgb("#1A642C"),
                    IsChecked = (deviceIndex == currentDeviceIndex)
                };

                Label deviceLabel = new Label
                {
                    Text = $"Device {deviceIndex + 1}: {bluetooth[deviceIndex].bleName}",
                    TextColor = Colors.White,
                    FontSize = 15,
                    FontFamily = "IBMPlexSans",
                    VerticalOptions = LayoutOptions.Center
                };

                HorizontalStackLayout deviceRowLayout = new HorizontalStackLayout
                {
                    Spacing = 10,
                    Margin = new Thickness(0, 5, 0, 5)
                };
                deviceRowLayout.Add(deviceCheckbox);
                deviceRowLayout.Add(deviceLabel);

                devicesLayout.Add(deviceRowLayout);
                deviceCheckboxes.Add((deviceCheckbox, deviceIndex));
            }

            deviceSelectionBorder.Content = devicesLayout;
            mainLayout.Add(deviceSelectionBorder);

            // Handle Select All checkbox changes
            selectAllCheckbox.CheckedChanged += (s, e) =>
            {
                // Ticking and then unticking Select All clears every row, including the current
                // device that was preselected.
                foreach (var (checkbox, _) in deviceCheckboxes)
                {
                    checkbox.IsChecked = selectAllCheckbox.IsChecked;
                }
            };

            // Buttons
            HorizontalStackLayout buttonsLayout = new HorizontalStackLayout
            {
                Spacing = 15,
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };

            Button btnCancel = new Button
            {
                Text = "CANCEL",
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                FontFamily = "BebasNeue",
                FontSize = 16,
                WidthRequest = 130,
                HeightRequest = 50,
                CornerRadius = 5
            };

            Button btnSave = new Button
            {
                Text = "SAVE",
                BackgroundColor = Color.FromArgb("#1A642C"),
                TextColor = Colors.White,
                FontFamily = "BebasNeue",
                FontSize = 16,
                WidthRequest = 130,
                HeightRequest = 50,
                CornerRadius = 5
            };

            buttonsLayout.Add(btnCancel);
            buttonsLayout.Add(btnSave);
            mainLayout.Add(buttonsLayout);

            selectionPage.Content = new ScrollView
            {
                Content = mainLayout,
                Padding = new Thickness(10)
            };

            // Navigation
            TaskCompletionSource<List<int>> tcs = new TaskCompletionSource<List<int>>();
            // Any dismissal other than the two buttons returns null to the caller; a button result
            // set earlier is kept because this TrySetResult then fails.
            selectionPage.Disappearing += (s, e) => tcs.TrySetResult(null);

            btnCancel.Clicked += (s, e) =>
            {
                if (!tcs.TrySetResult(null)) return;
                Navigation.PopModalAsync();
            };

            btnSave.Clicked += (s, e) =>
            {
                // Built from the live checkbox states at click time, in the order the rows were
                // added.
                List<int> selectedDevices = deviceCheckboxes
                    .Where(item => item.checkbox.IsChecked)
                    .Select(item => item.deviceIndex)
                    .ToList();
                if (!tcs.TrySetResult(selectedDevices)) return;
                Navigation.PopModalAsync();
            };

            NavigationPage navPage = new NavigationPage(selectionPage)
            {
                BarBackgroundColor = Color.FromArgb("#1A642C"),
                BarTextColor = Colors.White
            };

            await Navigation.PushModalAsync(navPage);
            NavigationPage.SetHasNavigationBar(selectionPage, false);

            // Resumes the caller only when Cancel, SAVE or Disappearing completes the task.
            return await tcs.Task;
        }

        /// <summary>
        /// Turns every step of sourceVar into a device command and sends all of them as one UTF-8
        /// write to targetBle. It throws before any parsing if the target has no writable
        /// characteristic, and any failure from the write itself reaches the caller.
        /// </summary>
        private async Task SendSequenceToDevice(flowcontrollerDataVariables sourceVar, bluetoothVariables targetBle)
        {
            if (targetBle._fcCharacteristic == null || !targetBle._fcCharacteristic.CanWrite)
            {
                throw new Exception("Device characteristic not available");
            }

            var sequenceSteps = new List<string>();

            foreach (var seqItem in sourceVar.SequenceSteps)
            {
                // BaseText carries the list's display decoration: a two-character prefix of a
                // marker and a space or of two spaces. Only one such prefix is removed.
                string stepTextClean = seqItem.BaseText;
                if (stepTextClean.StartsWith("► "))
                    stepTextClean = stepTextClean.Substring(2);
                else if (stepTextClean.StartsWith("  "))
                    stepTextClean = stepTextClean.Substring(2);

                // Text from the first " (" onwards is cut off, but only when it is found after
                // position 0. For example "► 1: OPEN (10 s)" becomes "1: OPEN" once the prefix and
                // this suffix are removed.
                int durationIndex = stepTextClean.IndexOf(" (");
                if (durationIndex > 0)
                {
                    stepTextClean = stepTextClean.Substring(0, durationIndex);
                }

                // Steps with no ": " are skipped entirely and send nothing.
                int colonIndex = stepTextClean.IndexOf(": ");
                if (colonIndex >= 0)
                {
                    // Everything after the first ": " is kept and trimmed, so "1: OPEN" yields
                    // "OPEN", which is then converted to the device's own format.
                    string command = stepTextClean.Substring(colonIndex + 2).Trim();
                    string deviceCommand = ConvertDisplayStepToDeviceFormat(command);

                    // A null or empty conversion drops the step, so the device can receive fewer
                    // steps than the sequence holds.
                    if (!string.IsNullOrEmpty(deviceCommand))
                    {
                        sequenceSteps.Add(deviceCommand);
                    }
                }
            }

            // The payload is "S;" followed by every command, each followed by "|". Commands A and
            // B give "S;A|B|", and a sequence with no usable steps gives "S;|".
            string sequenceString = "S;" + string.Join("|", sequenceSteps) + "|";
            byte[] data = Encoding.UTF8.GetBytes(sequenceString);

            // The whole sequence goes out in a single characteristic write, with no chunking, so
            // its length must fit what the characteristic accepts.
            await targetBle._fcCharacteristic.WriteAsync(data);
        }
    }
}
