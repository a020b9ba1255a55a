// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless item views (ListView, CollectionView), templates and cells.
using System.Collections;
using System.Collections.Specialized;

namespace Microsoft.Maui.Controls
{
    public class DataTemplate
    {
        readonly Func<object> loadTemplate;

        public DataTemplate(Func<object> loadTemplate) => this.loadTemplate = loadTemplate;

        public object CreateContent() => loadTemplate?.Invoke();
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Element
    {
        View view;

        public View View
        {
            get => view;
            set => view = Adopt(view, value);
        }

        internal override IEnumerable<Element> Kids => view == null ? Array.Empty<Element>() : new Element[] { view };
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

        internal override IEnumerable<Element> Kids => itemElements;

        internal object ItemAt(int index) => itemElements[index].BindingContext;

        Element MakeItem(object item)
        {
            var element = itemTemplate?.CreateContent() as Element ?? new Label { Text = item?.ToString() };
            element.BindingContext = item;
            element.Parent = this;
            return element;
        }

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
            if (Dispatcher != null && Dispatcher.IsDispatchRequired)
            {
                Dispatcher.Dispatch(Rebuild);
                return;
            }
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
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
            }
        }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public void NotifyRowTapped(int index)
        {
            var item = ItemAt(index);
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(item));
        }
    }

    public class CollectionView : ItemsView
    {
        /// <summary>
        /// A plain property here: setting it raises no SelectionChanged and ignores selection mode,
        /// unlike MAUI's CollectionView.
        /// </summary>
        public object SelectedItem { get; set; }
    }
}
