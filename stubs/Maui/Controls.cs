// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless controls (Label, Button, Entry, Picker, Slider, CheckBox, ...) and RoundRectangle.
using System.Collections;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public class Label : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        /// <summary>
        /// FontSize starts at a fixed 14 here, whereas in MAUI the default depends on the platform.
        /// </summary>
        public double FontSize { get; set; } = 14;
        public FontAttributes FontAttributes { get; set; }
        public string FontFamily { get; set; }
        public Thickness Padding { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; } = 14;
        public FontAttributes FontAttributes { get; set; }
        public string FontFamily { get; set; }
        public int CornerRadius { get; set; } = -1;

        public event EventHandler Clicked;

        public void SendClicked()
        {
            if (IsEnabled)
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Entry : View
    {
        string text;

        public string Text
        {
            get => text;
            set
            {
                var old = text;
                text = value;
                if (old != value)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(value));
                }
            }
        }

        public string Placeholder { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public bool IsReadOnly { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        public void SendCompleted()
        {
            if (IsEnabled)
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Picker : View
    {
        IList itemsSource;
        int selectedIndex = -1;
        object selectedItem;

        public string Title { get; set; }
        public IList<string> Items { get; } = new List<string>();

        public IList ItemsSource
        {
            get => itemsSource;
            set
            {
                itemsSource = value;
                Items.Clear();
                foreach (var item in value ?? Array.Empty<object>())
                {
                    Items.Add(item?.ToString());
                }
                SelectedIndex = Math.Clamp(selectedIndex, -1, Items.Count - 1);
                selectedItem = ItemAt(selectedIndex);
            }
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                value = Math.Clamp(value, -1, Items.Count - 1);
                if (value == selectedIndex)
                {
                    return;
                }
                selectedIndex = value;
                selectedItem = ItemAt(value);
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                var index = itemsSource != null ? itemsSource.IndexOf(value) : Items.IndexOf(value as string);
                selectedItem = index >= 0 ? value : null;
                SelectedIndex = index;
            }
        }

        public event EventHandler SelectedIndexChanged;

        object ItemAt(int index) => index < 0 ? null : itemsSource != null ? itemsSource[index] : Items[index];
    }

    public class Slider : View
    {
        double minimum;
        double maximum = 1;
        double value;

        public double Minimum
        {
            get => minimum;
            set
            {
                minimum = value;
                Value = this.value;
            }
        }

        public double Maximum
        {
            get => maximum;
            set
            {
                maximum = value;
                Value = this.value;
            }
        }

        public double Value
        {
            get => value;
            set
            {
                var old = this.value;
                this.value = Math.Clamp(value, Math.Min(minimum, maximum), Math.Max(minimum, maximum));
                if (old != this.value)
                {
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(this.value));
                }
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
    }

    public class CheckBox : View
    {
        bool isChecked;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
                }
            }
        }

        public Color Color { get; set; }

        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class BoxView : View
    {
        public Color Color { get; set; }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; }
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public sealed class RoundRectangle : View, IShape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}
