// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless layouts (Grid, stacks) and single-content views (Border, ScrollView).
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    [ContentProperty(nameof(Children))]
    public abstract class Layout : View
    {
        protected Layout() => Children = new ElementList<IView>(this);

        /// <summary>
        /// Children are only held here; nothing measures or arranges them, unlike MAUI layouts,
        /// which size and place each child.
        /// </summary>
        public IList<IView> Children { get; }
        public Thickness Padding { get; set; }

        public void Add(IView child) => Children.Add(child);

        internal override IEnumerable<Element> Kids => Children.OfType<Element>();
    }

    public sealed class RowDefinition
    {
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; }
    }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; }
    }

    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public class Grid : Layout
    {
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }

        public static void SetRow(BindableObject bindable, int value) => bindable.Attached["Grid.Row"] = value;
        public static void SetColumn(BindableObject bindable, int value) => bindable.Attached["Grid.Column"] = value;
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.Attached["Grid.ColumnSpan"] = value;
    }

    public abstract class StackBase : Layout
    {
        public double Spacing { get; set; }
    }

    public class VerticalStackLayout : StackBase
    {
    }

    public class HorizontalStackLayout : StackBase
    {
    }

    [ContentProperty(nameof(Content))]
    public class Border : View
    {
        View content;

        public View Content
        {
            get => content;
            set => content = Adopt(content, value);
        }

        public Thickness Padding { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public IShape StrokeShape { get; set; }

        internal override IEnumerable<Element> Kids => content == null ? Array.Empty<Element>() : new Element[] { content };
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : View
    {
        View content;

        public View Content
        {
            get => content;
            set => content = Adopt(content, value);
        }

        public Thickness Padding { get; set; }

        internal override IEnumerable<Element> Kids => content == null ? Array.Empty<Element>() : new Element[] { content };
    }
}
