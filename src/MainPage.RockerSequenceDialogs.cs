/*
 * Builds two modal device-selection pages for rocker sequences, and turns a device's displayed
 * sequence steps into one text command written over Bluetooth LE. Each dialog builds its page in
 * code and pushes it modally inside a NavigationPage. It then awaits a TaskCompletionSource that
 * resolves in one of three ways: the confirm button gives the checked device indices, Cancel gives
 * null, and the page disappearing without a button gives null. SendRockerSequenceToDevice strips
 * display decoration from each entry in SequenceSteps and passes the rest to
 * ConvertRockerDisplayStepToDeviceFormat. It joins the accepted results into one UTF-8 payload and
 * writes it to the device's characteristic. Both dialogs index rockerVariables and bluetooth with
 * the device indices they receive, so those indices must be valid for those collections.
 */
using System.Text;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;


namespace FlowController;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Offers every device in devicesWithSequences with all boxes checked to start. The task
    /// resolves to null on Cancel or dismissal. Otherwise it gives the checked indices in the same
    /// order as devicesWithSequences, which can be an empty list if the user unchecked everything.
    /// </summary>
    private async Task<List<int>> ShowRockerStartAllSequencesDialog(List<int> devicesWithSequences)
    {
    // The page is built fresh on every call, so no checkbox state carries over between openings of
    // the dialog.
    var selectionPage = new ContentPage
    {
        BackgroundColor = Color.FromArgb("#1A1A1A")
    };

    var layout = new VerticalStackLayout
    {
        Padding = 20,
        Spacing = 15
    };

    // SOLSAREX header
    var headerLayout = new HorizontalStackLayout
    {
        Spacing = 15,
        Margin = new Thickness(0, 0, 0, 20),
        HorizontalOptions = LayoutOptions.Start
    };

    var solsarexIcon = new Image
    {
        Source = "solsarex.png",
        HeightRequest = 50,
        WidthRequest = 50,
        VerticalOptions = LayoutOptions.Center
    };

    var pageTitle = new Label
    {
        Text = "START ROCKER SEQUENCES",
        TextColor = Colors.White,
        FontSize = 36,
        FontAttributes = FontAttributes.Bold,
        VerticalOptions = LayoutOptions.Center,
        FontFamily = "BebasNeue"
    };

    headerLayout.Add(solsarexIcon);
    headerLayout.Add(pageTitle);
    layout.Add(headerLayout);

    // Titre compact
    var subtitleLabel = new Label
    {
        Text = "SELECT DEVICES",
        TextColor = Colors.White,
        FontSize = 20,
        FontFamily = "BebasNeue",
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 0, 0, 15)
    };

    layout.Add(subtitleLabel);

    var selectionFrame = new Border
    {
        BackgroundColor = Color.FromArgb("#0C2E14"),
        Stroke = Color.FromArgb("#1A642C"),
        StrokeThickness = 2,
        StrokeShape = new RoundRectangle { CornerRadius = 10 },
        Padding = 20
    };

    var frameContent = new VerticalStackLayout
    {
        Spacing = 10
    };

    // Select All checkbox
    var selectAllCheckbox = new CheckBox
    {
        Color = Color.FromArgb("#1A642C"),
        IsChecked = true // Par défaut, tous sélectionnés
    };

    var selectAllLabel = new Label
    {
        Text = "Select All",
        TextColor = Colors.White,
        FontSize = 16,
        FontFamily = "IBMPlexSans",
        VerticalOptions = LayoutOptions.Center
    };

    var selectAllLayout = new HorizontalStackLayout
    {
        Spacing = 10,
        Margin = new Thickness(0, 0, 0, 15)
    };

    selectAllLayout.Add(selectAllCheckbox);
    selectAllLayout.Add(selectAllLabel);
    frameContent.Add(selectAllLayout);

    // Separator
    var separator = new BoxView
    {
        HeightRequest = 1,
        BackgroundColor = Color.FromArgb("#555555"),
        Margin = new Thickness(0, 0, 0, 15)
    };
    frameContent.Add(separator);

    // Devices checkboxes
    var deviceCheckboxes = new List<(CheckBox checkbox, int deviceIndex)>();

    // One row is added per entry in input order, so the result list keeps that order too.
    foreach (int deviceIndex in devicesWithSequences)
    {
        var checkbox = new CheckBox
        {
            Color = Color.FromArgb("#1A642C"),
            IsChecked = true // Par défaut, tous sélectionnés
        };

        // This indexes rockerVariables directly, so every entry in devicesWithSequences must be in
        // range, or building the page throws before anything is shown.
        int stepCount = rockerVariables[deviceIndex].SequenceSteps.Count;
        
        // The shown number is one-based and the name comes from the matching bluetooth entry. For
        // example, index 0 with 4 steps reads "Device 1: <name> (4 steps)".
        var label = new Label
        {
            Text = $"Device {deviceIndex + 1}: {bluetooth[deviceIndex].bleName} ({stepCount} steps)",
            TextColor = Colors.White,
            FontSize = 15,
            FontFamily = "IBMPlexSans",
            VerticalOptions = LayoutOptions.Center
        };

        var deviceLayout = new HorizontalStackLayout
        {
            Spacing = 10,
            Margin = new Thickness(0, 5, 0, 5)
        };

        deviceLayout.Add(checkbox);
        deviceLayout.Add(label);
        frameContent.Add(deviceLayout);

        // Each checkbox is paired with its device index so the Start handler can map checked boxes
        // back to indices without parsing label text.
        deviceCheckboxes.Add((checkbox, deviceIndex));
    }

    selectionFrame.Content = frameContent;
    layout.Add(selectionFrame);

    // Handle Select All checkbox changes
    selectAllCheckbox.CheckedChanged += (s, e) =>
    {
        // Toggling Select All forces every device box to its own state. Changing a single device
        // box does not update Select All, so the two can disagree until Select All is toggled
        // again.
        foreach (var (checkbox, _) in deviceCheckboxes)
        {
            checkbox.IsChecked = selectAllCheckbox.IsChecked;
        }
    };

    var buttonLayout = new HorizontalStackLayout
    {
        Spacing = 15,
        Margin = new Thickness(0, 20, 0, 0),
        HorizontalOptions = LayoutOptions.Center
    };

    var cancelButton = new Button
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

    var startButton = new Button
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

    buttonLayout.Add(cancelButton);
    buttonLayout.Add(startButton);
    layout.Add(buttonLayout);

    selectionPage.Content = new ScrollView 
    { 
        Content = layout,
        Padding = new Thickness(10)
    };

    // Bridges the button and page events to the awaited result. Whichever handler completes it
    // first decides the returned value.
    var tcs = new TaskCompletionSource<List<int>>();
    // Covers leaving the page without a button and returns null. After a button has already set a
    // result, the Disappearing raised by the pop makes TrySetResult return false, so the result
    // stays unchanged.
    selectionPage.Disappearing += (s, e) => tcs.TrySetResult(null);

    cancelButton.Clicked += (s, e) =>
    {
        // A false return means the task already has a result. Returning there keeps a repeated tap
        // from popping a second modal page.
        if (!tcs.TrySetResult(null)) return;
        // The pop is not awaited. The caller's await resumes from the result already set, not from
        // the page closing.
        Navigation.PopModalAsync();
    };

    startButton.Clicked += (s, e) =>
    {
        // Retourner TOUS les devices cochés
        var selectedDevices = deviceCheckboxes
            .Where(item => item.checkbox.IsChecked)
            .Select(item => item.deviceIndex)
            .ToList();
        
        // The selection is read before the pop, while the checkboxes still reflect what the user
        // chose.
        if (!tcs.TrySetResult(selectedDevices)) return;
        Navigation.PopModalAsync();
    };

    // The page is wrapped in a NavigationPage for the modal push, and the push is awaited before
    // the bar is hidden below.
    await Navigation.PushModalAsync(new NavigationPage(selectionPage)
    {
        BarBackgroundColor = Color.FromArgb("#1A642C"),
        BarTextColor = Colors.White
    });

    // Hides the navigation bar, so the in-page header acts as the title.
    NavigationPage.SetHasNavigationBar(selectionPage, false);

    // Suspends until a button or the Disappearing handler completes the task.
    return await tcs.Task;
    
    }

    /// <summary>
    /// Same flow as the start dialog, but only the row for currentDeviceIndex starts checked and
    /// Select All starts unchecked. If currentDeviceIndex is not in connectedDevices, no row starts
    /// checked. Rows show no step count, and Save returns every checked index, not only the current
    /// one.
    /// </summary>
    private async Task<List<int>> ShowRockerDeviceSelectionDialog(List<int> connectedDevices, int currentDeviceIndex)
    {
    var selectionPage = new ContentPage
    {
        BackgroundColor = Color.FromArgb("#1A1A1A")
    };

    var layout = new VerticalStackLayout
    {
        Padding = 20,
        Spacing = 15
    };

    // SOLSAREX header
    var headerLayout = new HorizontalStackLayout
    {
        Spacing = 15,
        Margin = new Thickness(0, 0, 0, 20),
        HorizontalOptions = LayoutOptions.Start
    };

    var solsarexIcon = new Image
    {
        Source = "solsarex.png",
        HeightRequest = 50,
        WidthRequest = 50,
        VerticalOptions = LayoutOptions.Center
    };

    var pageTitle = new Label
    {
        Text = "SAVE ROCKER SEQUENCE",
        TextColor = Colors.White,
        FontSize = 36,
        FontAttributes = FontAttributes.Bold,
        VerticalOptions = LayoutOptions.Center,
        FontFamily = "BebasNeue"
    };

    headerLayout.Add(solsarexIcon);
    headerLayout.Add(pageTitle);
    layout.Add(headerLayout);

    // Titre compact
    var subtitleLabel = new Label
    {
        Text = "SELECT DEVICES",
        TextColor = Colors.White,
        FontSize = 20,
        FontFamily = "BebasNeue",
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 0, 0, 15)
    };

    layout.Add(subtitleLabel);

    var selectionFrame = new Border
    {
        BackgroundColor = Color.FromArgb("#0C2E14"),
        Stroke = Color.FromArgb("#1A642C"),
        StrokeThickness = 2,
        StrokeShape = new RoundRectangle { CornerRadius = 10 },
        Padding = 20
    };

    var frameContent = new VerticalStackLayout
    {
        Spacing = 10
    };

    // Select All checkbox
    var selectAllCheckbox = new CheckBox
    {
        Color = Color.FromArgb("#1A642C"), 
        IsChecked = false // Par défaut, seul le device actuel sera coché
    };

    var selectAllLabel = new Label
    {
        Text = "Select All",
        TextColor = Colors.White,
        FontSize = 16,
        FontFamily = "IBMPlexSans",
        VerticalOptions = LayoutOptions.Center
    };

    var selectAllLayout = new HorizontalStackLayout
    {
        Spacing = 10,
        Margin = new Thickness(0, 0, 0, 15)
    };

    selectAllLayout.Add(selectAllCheckbox);
    selectAllLayout.Add(selectAllLabel);
    frameContent.Add(selectAllLayout);

    // Separator
    var separator = new BoxView
    {
        HeightRequest = 1,
        BackgroundColor = Color.FromArgb("#555555"),
        Margin = new Thickness(0, 0, 0, 15)
    };
    frameContent.Add(separator);

    // Devices checkboxes
    var deviceCheckboxes = new List<(CheckBox checkbox, int deviceIndex)>();

    foreach (int deviceIndex in connectedDevices)
    {
        var checkbox = new CheckBox
        {
            Color = Color.FromArgb("#1A642C"), // Couleur des coches
            IsChecked = deviceIndex == currentDeviceIndex // Seul le device actuel est coché par défaut
        };

        var label = new Label
        {
            Text = $"Device {deviceIndex + 1}: {bluetooth[deviceIndex].bleName}",
            TextColor = Colors.White,
            FontSize = 15,
            FontFamily = "IBMPlexSans",
            VerticalOptions = LayoutOptions.Center
        };

        var deviceLayout = new HorizontalStackLayout
        {
            Spacing = 10,
            Margin = new Thickness(0, 5, 0, 5)
        };

        deviceLayout.Add(checkbox);
        deviceLayout.Add(label);
        frameContent.Add(deviceLayout);

        deviceCheckboxes.Add((checkbox, deviceIndex));
    }

    selectionFrame.Content = frameContent;
    layout.Add(selectionFrame);

    // Handle Select All checkbox changes
    selectAllCheckbox.CheckedChanged += (s, e) =>
    {
        // Checking and then unchecking Select All clears every row, including the current device,
        // so Save can then return an empty list.
        foreach (var (checkbox, _) in deviceCheckboxes)
        {
            checkbox.IsChecked = selectAllCheckbox.IsChecked;
        }
    };

    var buttonLayout = new HorizontalStackLayout
    {
        Spacing = 15,
        Margin = new Thickness(0, 20, 0, 0),
        HorizontalOptions = LayoutOptions.Center
    };

    var cancelButton = new Button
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

    var saveButton = new Button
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

    buttonLayout.Add(cancelButton);
    buttonLayout.Add(saveButton);
    layout.Add(buttonLayout);

    selectionPage.Content = new ScrollView 
    { 
        Content = layout,
        Padding = new Thickness(10)
    };

    var tcs = new TaskCompletionSource<List<int>>();
    // As in the start dialog, this yields null when the page is left without Cancel or Save.
    selectionPage.Disappearing += (s, e) => tcs.TrySetResult(null);

    cancelButton.Clicked += (s, e) =>
    {
        if (!tcs.TrySetResult(null)) return;
        Navigation.PopModalAsync();
    };

    saveButton.Clicked += (s, e) =>
    {
        // Retourner TOUS les devices cochés, pas seulement l'actuel
        var selectedDevices = deviceCheckboxes
            .Where(item => item.checkbox.IsChecked)
            .Select(item => item.deviceIndex)
            .ToList();
        
        // Only the first completion pops the page. Later taps find the task already resolved and
        // do nothing.
        if (!tcs.TrySetResult(selectedDevices)) return;
        Navigation.PopModalAsync();
    };

    await Navigation.PushModalAsync(new NavigationPage(selectionPage)
    {
        BarBackgroundColor = Color.FromArgb("#1A642C"),
        BarTextColor = Colors.White
    });

    NavigationPage.SetHasNavigationBar(selectionPage, false);

    return await tcs.Task;
    }
    
    /// <summary>
    /// Rejects the device up front when the characteristic is missing or not writable, so the
    /// caller gets an exception instead of a silent no-op. Any failure from WriteAsync also
    /// propagates to the caller.
    /// </summary>
    private async Task SendRockerSequenceToDevice(rockerDataVariables sourceVar, bluetoothVariables ble)
    {
        if (ble._rcCharacteristic == null || !ble._rcCharacteristic.CanWrite)
        {
            throw new Exception("Device characteristic not available");
        }

        // Préparer la séquence pour l'appareil
        List<string> deviceSequence = new List<string>();
        
        // BaseText may start with a two-character marker, either "► " or two spaces. The line
        // below removes it before parsing.
        foreach (var step in sourceVar.SequenceSteps)
        {
            // Convertir le step affiché en format appareil
            string displayStep = step.BaseText.StartsWith("► ") ? step.BaseText.Substring(2) : 
                                step.BaseText.StartsWith("  ") ? step.BaseText.Substring(2) : step.BaseText;
            
            // Enlever le statut s'il existe
            int statusIndex = displayStep.IndexOf(" (");
            // Uses > 0 rather than >= 0, so a " (" at position 0 is not treated as a status
            // suffix. For example, "Step 2: Move to Angle 30° (done)" becomes "Step 2: Move to
            // Angle 30°".
            if (statusIndex > 0)
            {
                displayStep = displayStep.Substring(0, statusIndex);
            }
            
            // Garder seulement le texte après ": "
            int colonIndex = displayStep.IndexOf(": ");
            // A step with no ": " is dropped entirely. Only the text after the first ": " is
            // converted, so "Step 2: Move to Angle 30°" yields "Move to Angle 30°", which becomes
            // "MOVE:30".
            if (colonIndex >= 0)
            {
                string stepContent = displayStep.Substring(colonIndex + 2).Trim();

                // Convertir vers le format device
                string deviceStep = ConvertRockerDisplayStepToDeviceFormat(stepContent);
                // Steps the converter does not recognise come back as an empty string. Skipping
                // them keeps empty segments out of the payload.
                if (!string.IsNullOrEmpty(deviceStep))
                {
                    deviceSequence.Add(deviceStep);
                }
            }
        }

        // Envoyer la séquence
        string serialData = "S;" + string.Join("|", deviceSequence) + "|";
        // Every step is terminated by "|", including the last. For example, the steps MOVE:30 and
        // WAIT_TIME:90 produce "S;MOVE:30|WAIT_TIME:90|", and an empty sequence produces "S;|".
        // The whole sequence goes out in one write.
        byte[] buffer = Encoding.UTF8.GetBytes(serialData);
        await ble._rcCharacteristic.WriteAsync(buffer);
    }

        /// <summary>
        /// Maps one step text to a device token by checking prefixes in a fixed order. Text that
        /// matches no prefix, or a prefix whose pattern fails, yields an empty string.
        /// </summary>
        private string ConvertRockerDisplayStepToDeviceFormat(string displayStep)
        {
            // Enlever la partie statut entre parenthèses avant de traiter
            int statusIndex = displayStep.IndexOf(" (");
            // Repeats the status strip from SendRockerSequenceToDevice. Text that was already
            // stripped passes through this step unchanged.
            if (statusIndex > 0)
            {
                displayStep = displayStep.Substring(0, statusIndex);
            }

            if (displayStep.StartsWith("Move to Angle"))
            {
                // Takes the first signed integer directly followed by "°". For example, "Move to
                // Angle -45°" gives "MOVE:-45".
                var match = System.Text.RegularExpressions.Regex.Match(displayStep, @"(-?\d+)°");
                if (match.Success)
                {
                    return $"MOVE:{match.Groups[1].Value}";
                }
            }
            else if (displayStep.StartsWith("Wait"))
            {
                // Each unit is matched on its own and defaults to 0 when absent. For example,
                // "Wait 1h 30min 15s" gives 3600 + 1800 + 15 = 5415, so the token is
                // "WAIT_TIME:5415". A Wait text with none of these markers falls through to the
                // empty result.
                if (displayStep.Contains("h") || displayStep.Contains("min") || displayStep.Contains("s"))
                {
                    int hours = 0, minutes = 0, seconds = 0;
                    
                    var hourMatch = System.Text.RegularExpressions.Regex.Match(displayStep, @"(\d+)h");
                    var minMatch = System.Text.RegularExpressions.Regex.Match(displayStep, @"(\d+)min");
                    // The pattern requires the digits to sit directly before "s", so the "min" in
                    // "30min" is not read as seconds.
                    var secMatch = System.Text.RegularExpressions.Regex.Match(displayStep, @"(\d+)s");
                    
                    if (hourMatch.Success) int.TryParse(hourMatch.Groups[1].Value, out hours);
                    if (minMatch.Success) int.TryParse(minMatch.Groups[1].Value, out minutes);
                    if (secMatch.Success) int.TryParse(secMatch.Groups[1].Value, out seconds);
                    
                    int totalSeconds = hours * 3600 + minutes * 60 + seconds;
                    return $"WAIT_TIME:{totalSeconds}";
                }
            }
            else if (displayStep.StartsWith("Speed"))
            {
                // Whitespace between the number and "RPM" is optional. For example, both "Speed 12
                // RPM" and "Speed 12RPM" give "RPM:12".
                var match = System.Text.RegularExpressions.Regex.Match(displayStep, @"(\d+)\s*RPM");
                if (match.Success)
                {
                    return $"RPM:{match.Groups[1].Value}";
                }
            }
            else if (displayStep.StartsWith("Loop from Step"))
            {
                // Requires this exact wording. For example, "Loop from Step 2, 5 times" gives
                // "LOOP:2:5": the step number first, then the repeat count, both copied as
                // written.
                var match = System.Text.RegularExpressions.Regex.Match(displayStep, @"Loop from Step (\d+), (\d+) times");
                if (match.Success)
                {
                    return $"LOOP:{match.Groups[1].Value}:{match.Groups[2].Value}";
                }
            }
            
            // SendRockerSequenceToDevice treats this empty string as a signal to leave the step
            // out of the payload.
            return ""; // Ignorer les steps non reconnus
        }
}
