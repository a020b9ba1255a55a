// Stand-in for the MAUI platform host: what the screen shows, as text (visible elements with name, type, text or value and state).
using System.Globalization;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Headless;
using ScottPlot.Maui;

namespace MauiHost
{
    internal static class Screen
    {
        public static string Print(Page page)
        {
            var sb = new StringBuilder();
            var modal = page.Navigation.ModalStack.LastOrDefault();
            var root = modal is NavigationPage nav ? nav.CurrentPage : modal ?? page;
            sb.Append(modal != null ? "modal page " : "page ").Append(root.GetType().Name);
            Print(sb, root, 1);
            foreach (var alert in Alert.Open)
            {
                sb.Append("\nalert: ").Append(Describe(alert));
            }
            return sb.ToString();
        }

        static void Print(StringBuilder sb, Element element, int depth)
        {
            foreach (var child in Children(element))
            {
                if (child is VisualElement { IsVisible: false })
                {
                    continue;
                }
                var line = Line(child);
                if (line != null)
                {
                    sb.Append('\n').Append(' ', depth * 2).Append(line);
                }
                if (child is Border { Content: Label { StyleId: null } inner } && line != null)
                {
                    sb.Append(' ').Append(Quote(inner.Text));
                }
                else if (child is ItemsView items)
                {
                    var index = 0;
                    foreach (Element item in Children(items))
                    {
                        sb.Append('\n').Append(' ', depth * 2 + 2).Append($"[{index++}] ").Append(ItemLine(item));
                    }
                }
                else
                {
                    Print(sb, child, line != null ? depth + 1 : depth);
                }
            }
        }

        static IEnumerable<Element> Children(Element element) => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();

        // One line for an element worth showing, or null for a plain structural one.
        static string Line(Element e)
        {
            var parts = new List<string>();
            switch (e)
            {
                case Label l:
                    parts.Add(Quote(l.Text));
                    break;
                case Button b:
                    parts.Add(Quote(b.Text));
                    parts.Add(ColorText("bg", b.BackgroundColor));
                    break;
                case Entry en:
                    parts.Add(Quote(en.Text));
                    parts.Add(string.IsNullOrEmpty(en.Text) && en.Placeholder != null ? $"placeholder {Quote(en.Placeholder)}" : null);
                    parts.Add(en.IsReadOnly ? "read-only" : null);
                    break;
                case Picker p:
                    parts.Add(p.SelectedIndex < 0 ? "(none)" : Quote(p.Items[p.SelectedIndex]));
                    parts.Add($"of [{string.Join(", ", p.Items.Select(Quote))}]");
                    break;
                case Slider s:
                    parts.Add($"{Num(s.Value)} ({Num(s.Minimum)}..{Num(s.Maximum)})");
                    break;
                case CheckBox c:
                    parts.Add(c.IsChecked ? "[x]" : "[ ]");
                    break;
                case ActivityIndicator a:
                    parts.Add(a.IsRunning ? "running" : "idle");
                    break;
                case Image i:
                    parts.Add(i.Source?.ToString());
                    break;
                case MauiPlot m:
                    var limits = m.Plot.Axes.GetLimits();
                    parts.Add($"{m.PixelWidth}x{m.PixelHeight}, {m.Plot.GetPlottables().Count()} plottables, x {Num(limits.Left)}..{Num(limits.Right)}, y {Num(limits.Bottom)}..{Num(limits.Top)}");
                    break;
                case ItemsView items:
                    parts.Add($"{Children(items).Count()} items");
                    break;
                case Border border:
                    parts.Add(ColorText("bg", border.BackgroundColor));
                    parts.Add(ColorText("stroke", (border.Stroke as SolidColorBrush)?.Color));
                    break;
                case BoxView box:
                    parts.Add(ColorText("color", box.Color ?? box.BackgroundColor));
                    break;
                default:
                    if (e.StyleId == null && !Tappable(e))
                    {
                        return null;
                    }
                    break;
            }
            if (e is Border && e.StyleId == null && !Tappable(e) && parts.All(p => p == null))
            {
                return null;
            }
            parts.Insert(0, Id(e));
            parts.Add(Tappable(e) ? "(tap)" : null);
            parts.Add(e is VisualElement { IsEnabled: false } ? "disabled" : null);
            return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        // An item of a list: its texts in one line, with its frame's colours.
        static string ItemLine(Element item)
        {
            var texts = Walk(item).Select(x => x.element).Select(x => x is Label l ? l.Text : x is Button b ? b.Text : null)
                .Where(t => !string.IsNullOrEmpty(t)).Select(Quote);
            var frame = item is ViewCell cell ? cell.View : item;
            var colors = frame is Border border
                ? new[] { ColorText("bg", border.BackgroundColor), ColorText("stroke", (border.Stroke as SolidColorBrush)?.Color) }
                : Array.Empty<string>();
            return string.Join(" ", texts.Concat(colors.Where(c => c != null)));
        }

        public static string Describe(Alert alert)
        {
            var message = string.IsNullOrEmpty(alert.Message) ? "" : " " + Quote(alert.Message);
            return $"{(alert.IsActionSheet ? "action sheet " : "")}{Quote(alert.Title)}{message} {string.Join(" ", alert.Buttons.Select(b => $"[{b}]"))}".Trim();
        }

        public static string Id(Element e) => e.GetType().Name + (e.StyleId != null ? " #" + e.StyleId : "");

        // Visible elements in screen order (an item list's items included), with their depth.
        public static IEnumerable<(Element element, int depth)> Walk(Element root, int depth = 0)
        {
            yield return (root, depth);
            foreach (var child in Children(root).Where(c => c is not VisualElement { IsVisible: false }))
            {
                foreach (var x in Walk(child, depth + 1))
                {
                    yield return x;
                }
            }
        }

        // Visible elements named key, else showing key as their text (exact case first).
        public static List<Element> Find(Element root, string key)
        {
            var all = Walk(root).Select(x => x.element).ToList();
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                var found = all.Where(e => string.Equals(e.StyleId, key, comparison)).ToList();
                if (found.Count == 0)
                {
                    found = all.Where(e => string.Equals(Text(e), key, comparison)).ToList();
                }
                if (found.Count > 0)
                {
                    return found;
                }
            }
            return new List<Element>();
        }

        static string Text(Element e) => e is Button b ? b.Text : e is Label l ? l.Text : null;

        static bool Tappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Quote(string s) => s == null ? "\"\"" : "\"" + s.Replace("\r", "").Replace("\n", "\\n") + "\"";

        static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        static string ColorText(string what, Color c)
        {
            if (c == null)
            {
                return null;
            }
            var name = c.Alpha == 0 ? "Transparent" : c.ToHex() switch { "#FFFFFF" => "White", "#000000" => "Black", var hex => hex };
            return $"{what}={name}";
        }
    }
}
