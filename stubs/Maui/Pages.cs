// Stand-in for .NET MAUI (Microsoft.Maui.Controls): headless pages, modal navigation, alerts that wait for an answer, Application.
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.Controls
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }

    public class Page : VisualElement
    {
        internal static readonly ModalNavigation Modal = new ModalNavigation();

        public event EventHandler Disappearing;

        // As MAUI does, a page container's current page disappears with it.
        internal void SendDisappearing()
        {
            (this as NavigationPage)?.CurrentPage.SendDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Nothing is shown: the returned task waits until the host answers the matching Alert,
        /// where MAUI shows a platform dialog.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel) => Alert.Show(title, message, false, cancel);

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return await Alert.Show(title, message, false, accept, cancel) == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Alert.Show(title, null, true, (buttons ?? Array.Empty<string>()).Append(destruction).Append(cancel).ToArray());
        }
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        View content;

        public View Content
        {
            get => content;
            set => content = Adopt(content, value);
        }

        internal override IEnumerable<Element> Kids => content == null ? Array.Empty<Element>() : new Element[] { content };
    }

    public class NavigationPage : Page
    {
        public NavigationPage(Page root) => RootPage = Adopt(null, root);

        public Page RootPage { get; }
        /// <summary>
        /// CurrentPage is always the root page, because this stub has no push stack, unlike MAUI's
        /// NavigationPage.
        /// </summary>
        public Page CurrentPage => RootPage;
        public Color BarBackgroundColor { get; set; }
        public Color BarTextColor { get; set; }

        public static void SetHasNavigationBar(BindableObject page, bool value) => page.Attached["NavigationPage.HasNavigationBar"] = value;
        public static void SetHasBackButton(Page page, bool value) => page.Attached["NavigationPage.HasBackButton"] = value;

        internal override IEnumerable<Element> Kids => new Element[] { RootPage };
    }

    public class Shell : Page
    {
        public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.Attached["Shell.NavBarIsVisible"] = value;
    }

    internal sealed class ModalNavigation : INavigation
    {
        readonly List<Page> stack = new List<Page>();

        public IReadOnlyList<Page> ModalStack
        {
            get
            {
                lock (stack)
                {
                    return stack.ToArray();
                }
            }
        }

        public Task PushModalAsync(Page page)
        {
            lock (stack)
            {
                // The pushed page gets no parent and no Appearing event, unlike MAUI.
                stack.Add(page);
            }
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            Page page;
            lock (stack)
            {
                if (stack.Count == 0)
                {
                    throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                }
                page = stack[^1];
                stack.RemoveAt(stack.Count - 1);
            }
            page.SendDisappearing();
            return Task.FromResult(page);
        }
    }

    public class Application : Element, IApplication
    {
        Page mainPage;

        public Page MainPage
        {
            get => mainPage;
            set => mainPage = Adopt(mainPage, value);
        }

        internal override IEnumerable<Element> Kids => mainPage == null ? Array.Empty<Element>() : new Element[] { mainPage };
    }
}

namespace Microsoft.Maui.Headless
{
    // An open DisplayAlert / DisplayActionSheet, waiting for the host to answer it.
    public sealed class Alert
    {
        static readonly List<Alert> open = new List<Alert>();
        readonly TaskCompletionSource<string> answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool IsActionSheet { get; private set; }
        public IReadOnlyList<string> Buttons { get; private set; }

        public static IReadOnlyList<Alert> Open
        {
            get
            {
                lock (open)
                {
                    return open.ToArray();
                }
            }
        }

        internal static Task<string> Show(string title, string message, bool actionSheet, params string[] buttons)
        {
            var alert = new Alert { Title = title, Message = message, IsActionSheet = actionSheet, Buttons = buttons.Where(b => b != null).ToArray() };
            lock (open)
            {
                open.Add(alert);
            }
            return alert.answer.Task;
        }

        public void Answer(string button)
        {
            lock (open)
            {
                open.Remove(this);
            }
            answer.TrySetResult(button);
        }

        public static void CloseAll()
        {
            foreach (var alert in Open)
            {
                alert.Answer(null);
            }
        }
    }
}
