// Stand-in for the MAUI platform host: starts the app on a headless UI thread and plays typed commands on its page.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Plugin.BLE.Simulation;
using ScottPlot.Maui;

namespace MauiHost
{
    public sealed class Host : IDisposable
    {
        readonly UiThread ui;

        public Host()
        {
            DeviceSimulator.Reset();
            // The platform is a Windows desktop (DeviceInfo says WinUI), whose user profile has a Downloads folder.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            ui = new UiThread();
            Preferences.Set("WifiAccessPointUrl", DeviceSimulator.WifiServerUrl);
            Page = OnUi(() =>
            {
                var mauiApp = FlowController.MauiProgram.CreateMauiApp();
                var app = (Application)mauiApp.Services.GetService(typeof(IApplication));
                var page = app.MainPage;
                // The page is laid out once, at a fixed 1920 by 1080. A real window lays it out
                // again whenever its size changes.
                page.Layout(new Rect(0, 0, 1920, 1080));
                return page;
            });
            Settle();
        }

        public Page Page { get; }

        public T OnUi<T>(Func<T> f) => ui.Invoke(f).GetAwaiter().GetResult();

        public string Run(string commandLine)
        {
            var line = commandLine.Trim();
            var before = Alert.Open;
            var output = new StringBuilder();
            try
            {
                if (Word(ref line).ToLowerInvariant() is "wait" && line.Length > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(Number(line)));
                }
                else
                {
                    output.Append(ui.Invoke(() => Commands.Execute(this, commandLine.Trim()), asUserInput: true).GetAwaiter().GetResult());
                }
            }
            catch (CommandException e)
            {
                output.Append("error: ").Append(e.Message);
            }
            catch (Exception e)
            {
                // An exception thrown by the app during the command becomes a line of output. On a
                // real platform it would end the process.
                output.Append($"app error: {e.GetType().Name}: {e.Message}");
            }
            Settle();
            foreach (var error in Errors())
            {
                Line(output, error);
            }
            foreach (var alert in Alert.Open.Except(before))
            {
                Line(output, "alert: " + Screen.Describe(alert));
            }
            return output.ToString();
        }

        public void Dispose() => ui.Dispose();

        internal static string Word(ref string rest)
        {
            rest = rest.TrimStart();
            var space = rest.IndexOf(' ');
            var word = space < 0 ? rest : rest.Substring(0, space);
            rest = space < 0 ? "" : rest.Substring(space + 1).Trim();
            return word;
        }

        internal static double Number(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : throw new CommandException($"\"{s}\" is not a number");

        static void Line(StringBuilder sb, string text) => sb.Append(sb.Length > 0 ? "\n" : "").Append(text);

        IEnumerable<string> Errors() => ui.TakeErrors().Select(e => $"app error: {e.GetType().Name}: {e.Message}");

        // Lets the app run until the work started by the last command is done or waits for the user (cap 15 s).
        void Settle()
        {
            var clock = Stopwatch.StartNew();
            long quietSince = -1;
            while (clock.ElapsedMilliseconds < 15000)
            {
                var waitingForUser = Alert.Open.Count + Page.Navigation.ModalStack.Count;
                if (ui.UserOperations > waitingForUser)
                {
                    quietSince = -1;
                }
                else if (quietSince < 0)
                {
                    quietSince = clock.ElapsedMilliseconds;
                }
                else if (clock.ElapsedMilliseconds - quietSince >= 300)
                {
                    return;
                }
                Thread.Sleep(20);
            }
        }
    }

    internal sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
