// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless item views (ListView, CollectionView), templates and cells.
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public class DataTemplate
    {
        readonly Func<object> loadTemplate;

        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) => this.loadTemplate = loadTemplate;
        public DataTemplate(Type type) => loadTemplate = () => Activator.CreateInstance(type);

        public object CreateContent() => loadTemplate?.Invoke();
    }

    public abstract class Cell : Element
    {
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get => view;
            set => view = Adopt(view, value);
        }

        internal override IEnumerable<Element> Kids => view == null ? Array.Empty<Element>() : new Element[] { view };
    }

    public class TextCell : Cell
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public string Detail { get; set; }
    }

    public abstract class ItemsView : View
    {
        IEnumerable itemsSource;
        DataTemplate itemTemplate;
        readonly List<Element> itemElements = new List<Element>();

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (itemsSource is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= OnCollectionChanged;
                }
                itemsSource = value;
                if (value is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += OnCollectionChanged;
                }
                Rebuild();
            }
        }

        public DataTemplate ItemTemplate
        {
            get => itemTemplate;
            set
            {
                itemTemplate = value;
                Rebuild();
            }
        }

        internal IReadOnlyList<Element> ItemElements => itemElements;

        internal override IEnumerable<Element> Kids => itemElements;

        internal object ItemAt(int index) => itemElements[index].BindingContext;

        Element MakeItem(object item)
        {
            var content = itemTemplate?.CreateContent() ?? DefaultContent();
            var element = content as Element ?? new Label { Text = item?.ToString() };
            if (element is TextCell cell && itemTemplate == null)
            {
                cell.Text = item?.ToString();
            }
            element.BindingContext = item;
            element.Parent = this;
            return element;
        }

        internal virtual object DefaultContent() => new Label();

        void Rebuild()
        {
            foreach (var element in itemElements)
            {
                Adopt(element, (Element)null);
            }
            itemElements.Clear();
            foreach (var item in itemsSource ?? Array.Empty<object>())
            {
                itemElements.Add(MakeItem(item));
            }
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Move
                || (e.OldItems != null && e.OldStartingIndex < 0) || (e.NewItems != null && e.NewStartingIndex < 0))
            {
                Rebuild();
                return;
            }
            if (e.OldItems != null)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    Adopt(itemElements[e.OldStartingIndex], (Element)null);
                    itemElements.RemoveAt(e.OldStartingIndex);
                }
            }
            if (e.NewItems != null)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    itemElements.Insert(e.NewStartingIndex + i, MakeItem(e.NewItems[i]));
                }
            }
        }
    }

    public class ListView : ItemsView
    {
        object selectedItem;

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                if (Equals(selectedItem, value))
                {
                    return;
                }
                selectedItem = value;
                var index = -1;
                for (int i = 0; i < ItemElements.Count && value != null; i++)
                {
                    if (Equals(ItemAt(i), value))
                    {
                        index = i;
                        break;
                    }
                }
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value, index));
            }
        }

        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;
        public bool HasUnevenRows { get; set; }
        public int RowHeight { get; set; } = -1;
        public SeparatorVisibility SeparatorVisibility { get; set; }
        public Color SeparatorColor { get; set; }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        internal override object DefaultContent() => new TextCell();

        public void NotifyRowTapped(int index, Cell cell = null)
        {
            var item = ItemAt(index);
            if (SelectionMode != ListViewSelectionMode.None)
            {
                SelectedItem = item;
            }
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
        }
    }

    public class CollectionView : ItemsView
    {
        object selectedItem;

        public SelectionMode SelectionMode { get; set; }
        public object EmptyView { get; set; }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                if (Equals(selectedItem, value))
                {
                    return;
                }
                var old = selectedItem;
                selectedItem = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                    old == null ? Array.Empty<object>() : new[] { old },
                    value == null ? Array.Empty<object>() : new[] { value }));
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }
}
