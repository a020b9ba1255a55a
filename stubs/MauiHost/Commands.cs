// Stand-in for the MAUI platform host: the typed commands (what a user would do on the screen, and in the operating system).
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Headless;
using Plugin.BLE.Simulation;
using ScottPlot.Maui;

namespace MauiHost
{
    internal static class Commands
    {
        public static string Execute(Host host, string line)
        {
            var rest = line;
            var command = Host.Word(ref rest).ToLowerInvariant();
            if (command is "tap" or "doubletap" or "back" or "enter" or "pick" or "slide" or "item" or "check" or "drag" && Alert.Open.Count > 0)
            {
                throw new CommandException($"an alert is open, answer it first: {Screen.Describe(Alert.Open[0])}");
            }
            switch (command)
            {
                case "screen":
                    return Screen.Print(host.Page);
                case "tap":
                    return Tap(host, rest);
                case "doubletap":
                    // Two clicks in quick succession, both before the app has handled the first (a modal page still closing).
                    return Tap(host, rest, 2);
                case "back":
                    // The system back button: the platform closes the top modal page, which does not handle it itself.
                    if (host.Page.Navigation.ModalStack.Count == 0)
                    {
                        throw new CommandException("no modal page is open");
                    }
                    host.Page.Navigation.PopModalAsync();
                    return "";
                case "enter":
                {
                    var entry = Named<Entry>(host, Host.Word(ref rest));
                    Usable(entry);
                    if (entry.IsReadOnly)
                    {
                        throw new CommandException($"{Screen.Id(entry)} is read-only");
                    }
                    // The whole text is set in one step, so TextChanged fires once. Typing on a
                    // real keyboard raises it once for each character.
                    entry.Focus();
                    entry.Text = Unquote(rest);
                    entry.SendCompleted();
                    entry.Unfocus();
                    return "";
                }
                case "pick":
                {
                    var picker = Named<Picker>(host, Host.Word(ref rest));
                    Usable(picker);
                    var item = Unquote(rest);
                    var index = picker.Items.IndexOf(item);
                    index = index >= 0 ? index : picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        throw new CommandException($"{Screen.Id(picker)} has no item \"{item}\" (items: {string.Join(", ", picker.Items.Select(i => $"\"{i}\""))})");
                    }
                    // SelectedIndex is set directly, without opening the picker's list as a user
                    // on screen would.
                    picker.SelectedIndex = index;
                    return "";
                }
                case "slide":
                {
                    var slider = Named<Slider>(host, Host.Word(ref rest));
                    Usable(slider);
                    // Value jumps straight to the number. A finger on a real slider also raises
                    // DragStarted and DragCompleted, which never fire here.
                    slider.Value = Host.Number(rest);
                    return "";
                }
                case "item":
                    return Item(host, rest);
                case "check":
                    return Check(host, Unquote(rest));
                case "answer":
                    return Answer(Unquote(rest));
                case "plot":
                {
                    var plot = Named<MauiPlot>(host, Host.Word(ref rest));
                    if (rest.Length == 0)
                    {
                        throw new CommandException("plot needs a file name");
                    }
                    var path = Path.GetFullPath(Unquote(rest));
                    plot.SavePng(path);
                    return $"saved {Screen.Id(plot)} ({plot.PixelWidth}x{plot.PixelHeight}) to {path}";
                }
                case "drag":
                {
                    var plot = Named<MauiPlot>(host, Host.Word(ref rest));
                    Usable(plot);
                    var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => (float)Host.Number(w)).ToArray();
                    if (p.Length != 4)
                    {
                        throw new CommandException("drag NAME X1 Y1 X2 Y2");
                    }
                    // As ScottPlot.Maui hands pointer input on: pressed, moved, released, each to the plot's UserInputProcessor.
                    plot.UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.RightMouseDown(new ScottPlot.Pixel(p[0], p[1])));
                    plot.UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.MouseMove(new ScottPlot.Pixel(p[2], p[3])));
                    plot.UserInputProcessor.Process(new ScottPlot.Interactivity.UserActions.RightMouseUp(new ScottPlot.Pixel(p[2], p[3])));
                    plot.Refresh();
                    return "";
                }
                case "wifi":
                {
                    var name = Unquote(rest);
                    return DeviceSimulator.JoinWifi(name) ? $"joined the Wi-Fi of {name}" : throw new CommandException($"no device named \"{name}\" has Wi-Fi");
                }
                case "bluetooth":
                    DeviceSimulator.BluetoothOn = rest.ToLowerInvariant() switch
                    {
                        "on" => true,
                        "off" => false,
                        _ => throw new CommandException("bluetooth on|off"),
                    };
                    return "Bluetooth is " + (DeviceSimulator.BluetoothOn ? "on" : "off");
                case "wait":
                    throw new CommandException("wait SECONDS");
                default:
                    throw new CommandException($"unknown command \"{command}\" (screen, tap, doubletap, back, enter, pick, slide, item, check, answer, plot, drag, wifi, bluetooth, wait)");
            }
        }

        static string Tap(Host host, string rest, int clicks = 1)
        {
            Point? position = null;
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 3 && double.TryParse(words[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                position = new Point(x, y);
                rest = string.Join(" ", words.Take(words.Length - 2));
            }
            var key = Unquote(rest);
            var found = Screen.Find(Root(host), key);
            var target = found.FirstOrDefault(e => e is Button || e is CheckBox || Recognizer(e).view != null)
                ?? throw new CommandException(found.Count == 0 ? NotFound(key) : $"{Screen.Id(found[0])} cannot be tapped");
            switch (target)
            {
                case Button button:
                    Usable(button);
                    for (int i = 0; i < clicks; i++)
                    {
                        // Only Clicked is raised for each click. A real tap on a MAUI button
                        // raises Pressed and Released before it.
                        button.SendClicked();
                    }
                    return "";
                case CheckBox box:
                    Usable(box);
                    box.IsChecked = !box.IsChecked;
                    return "";
            }
            var (view, tap) = Recognizer(target);
            Usable(view);
            // MAUI reports a width and height of -1 for a view that is not laid out yet. The clamp
            // turns that into a tap at (0, 0) instead of a negative point, whereas a real tap
            // lands wherever the finger touches.
            tap.SendTapped(view, position ?? new Point(Math.Max(view.Width, 0) / 2, Math.Max(view.Height, 0) / 2));
            return "";
        }

        static string Item(Host host, string rest)
        {
            var list = Named<ItemsView>(host, Host.Word(ref rest));
            Usable(list);
            var items = ((IVisualTreeElement)list).GetVisualChildren();
            var index = (int)Host.Number(rest);
            if (index < 0 || index >= items.Count)
            {
                throw new CommandException($"{Screen.Id(list)} has {items.Count} items (0..{items.Count - 1})");
            }
            if (list is ListView listView)
            {
                listView.NotifyRowTapped(index);
                return "";
            }
            var tapped = Screen.Walk((Element)items[index]).Select(e => Recognizer(e.element)).FirstOrDefault(r => r.view != null);
            if (tapped.view != null)
            {
                tapped.tap.SendTapped(tapped.view, new Point(0, 0));
            }
            else if (list is CollectionView collection)
            {
                collection.SelectedItem = ((Element)items[index]).BindingContext;
            }
            return "";
        }

        static string Check(Host host, string text)
        {
            var rows = Screen.Walk(Root(host)).Select(e => e.element).OfType<Label>()
                .Select(l => (label: l, box: (l.Parent as Layout)?.Children.OfType<CheckBox>().FirstOrDefault(c => c.IsVisible)))
                .Where(r => r.box != null && r.label.Text != null).ToList();
            var box = (rows.FirstOrDefault(r => r.label.Text == text).box ?? rows.FirstOrDefault(r => r.label.Text.Contains(text)).box)
                ?? throw new CommandException($"no check box row holds \"{text}\"");
            Usable(box);
            box.IsChecked = !box.IsChecked;
            return "";
        }

        static string Answer(string text)
        {
            var open = Alert.Open;
            if (open.Count == 0)
            {
                throw new CommandException("no alert is open");
            }
            var alert = open.FirstOrDefault(a => a.Buttons.Contains(text))
                ?? open.FirstOrDefault(a => a.Buttons.Any(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)))
                ?? throw new CommandException($"no open alert has a button \"{text}\" ({Screen.Describe(open[0])})");
            alert.Answer(alert.Buttons.First(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)));
            return "";
        }

        // The page the user sees: the top modal page, else the main page.
        internal static Element Root(Host host)
        {
            var modal = host.Page.Navigation.ModalStack.LastOrDefault();
            return modal is NavigationPage nav ? nav.CurrentPage : modal ?? host.Page;
        }

        static T Named<T>(Host host, string name) where T : Element
        {
            var found = Screen.Find(Root(host), Unquote(name));
            return found.OfType<T>().FirstOrDefault()
                ?? throw new CommandException(found.Count == 0 ? NotFound(name) : $"{Screen.Id(found[0])} is not a {typeof(T).Name}");
        }

        static string NotFound(string key) => $"nothing visible is named or shows \"{key}\"";

        static (View view, TapGestureRecognizer tap) Recognizer(Element element)
        {
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                {
                    return (v, tap);
                }
            }
            return (null, null);
        }

        static void Usable(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement { IsEnabled: false })
                {
                    throw new CommandException($"{Screen.Id(element)} is disabled");
                }
            }
        }

        static string Unquote(string s) => s.Length > 1 && s[0] == '"' && s[^1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }
}
