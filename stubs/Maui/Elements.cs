// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless element tree (BindableObject, Element, VisualElement, View, gestures).
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public abstract class BindableObject
    {
        object bindingContext;
        bool ownContext;
        IDispatcher dispatcher = Dispatching.Dispatcher.GetForCurrentThread();
        internal readonly Dictionary<string, object> Attached = new Dictionary<string, object>();

        public IDispatcher Dispatcher => dispatcher ??= Dispatching.Dispatcher.GetForCurrentThread();

        public object BindingContext
        {
            get => bindingContext;
            set
            {
                ownContext = value != null;
                ChangeContext(value);
            }
        }

        public event EventHandler BindingContextChanged;

        internal void InheritContext(object value)
        {
            if (!ownContext)
            {
                ChangeContext(value);
            }
        }

        void ChangeContext(object value)
        {
            if (ReferenceEquals(bindingContext, value))
            {
                return;
            }
            bindingContext = value;
            OnBindingContextChanged();
            foreach (var child in InheritingChildren())
            {
                child.InheritContext(value);
            }
        }

        internal virtual IEnumerable<BindableObject> InheritingChildren() => Array.Empty<BindableObject>();

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);
    }

    public abstract class Element : BindableObject, IVisualTreeElement
    {
        Element parent;

        public string StyleId { get; set; }

        public Element Parent
        {
            get => parent;
            set
            {
                parent = value;
                InheritContext(value?.BindingContext);
            }
        }

        internal virtual IEnumerable<Element> Kids => Array.Empty<Element>();

        internal override IEnumerable<BindableObject> InheritingChildren() => Kids;

        internal T Adopt<T>(T old, T child) where T : class
        {
            if (old is Element o && o.parent == this)
            {
                o.parent = null;
            }
            if (child is Element c)
            {
                c.Parent = this;
            }
            return child;
        }

        IReadOnlyList<IVisualTreeElement> IVisualTreeElement.GetVisualChildren() => Kids.Cast<IVisualTreeElement>().ToList();
    }

    public abstract class NavigableElement : Element
    {
        public INavigation Navigation => Page.Modal;
    }

    public abstract class VisualElement : NavigableElement
    {
        Rect bounds = new Rect(0, 0, -1, -1);

        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public bool IsFocused { get; private set; }

        /// <summary>
        /// Before any Layout call, Width and Height report WidthRequest and HeightRequest, unlike
        /// MAUI, where both stay -1 until the element is laid out.
        /// </summary>
        public double Width => bounds.Width >= 0 ? bounds.Width : WidthRequest;
        public double Height => bounds.Height >= 0 ? bounds.Height : HeightRequest;

        /// <summary>
        /// Focus only sets IsFocused and returns true, with no platform request and no Focused
        /// event, unlike MAUI, where the result tells whether the platform gave focus.
        /// </summary>
        public bool Focus() => IsFocused = true;

        public void Unfocus() => IsFocused = false;

        public void Layout(Rect bounds)
        {
            var resized = bounds.Width != this.bounds.Width || bounds.Height != this.bounds.Height;
            this.bounds = bounds;
            if (resized)
            {
                OnSizeAllocated(bounds.Width, bounds.Height);
            }
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }
    }

    public interface IGestureRecognizer
    {
    }

    public sealed class TappedEventArgs : EventArgs
    {
        readonly Point? position;

        internal TappedEventArgs(object parameter, Point? position)
        {
            Parameter = parameter;
            this.position = position;
        }

        public object Parameter { get; }

        /// <summary>
        /// relativeTo is ignored and the stored point comes back as is, while MAUI gives the
        /// position relative to that element.
        /// </summary>
        public Point? GetPosition(Element relativeTo) => position;
    }

    public sealed class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public object CommandParameter { get; set; }

        public event EventHandler<TappedEventArgs> Tapped;

        public void SendTapped(View sender, Point? position) => Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter, position));
    }

    public class View : VisualElement, IView
    {
        public View() => GestureRecognizers = new ElementList<IGestureRecognizer>(this);

        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public IList<IGestureRecognizer> GestureRecognizers { get; }

        internal override IEnumerable<BindableObject> InheritingChildren() => Kids.Concat(GestureRecognizers.OfType<Element>());
    }

    internal sealed class ElementList<T> : System.Collections.ObjectModel.Collection<T> where T : class
    {
        readonly Element owner;

        public ElementList(Element owner) => this.owner = owner;

        /// <summary>
        /// Only insertion sets a child's Parent; removing or replacing items leaves Parent as it
        /// was, whereas MAUI layouts clear the parent of a removed child.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, owner.Adopt(default(T), item));
        }
    }
}
