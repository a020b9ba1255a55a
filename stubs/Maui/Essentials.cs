// Stand-in for .NET MAUI Essentials (DeviceInfo, DeviceDisplay, FileSystem, Permissions, Preferences, MainThread) on a desktop.
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform WinUI { get; } = new DevicePlatform("WinUI");
    }

    public readonly record struct DeviceIdiom
    {
        readonly string name;

        DeviceIdiom(string name) => this.name = name;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");
        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Platform, idiom and version are fixed to a WinUI desktop, unlike MAUI, which reads them
        /// from the running device.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.WinUI;
        public static DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public static Version Version { get; } = new Version(10, 0, 19041, 0);
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public interface IDeviceDisplay
    {
        DisplayInfo MainDisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        sealed class Display : IDeviceDisplay
        {
            /// <summary>
            /// The main display is always reported as 1920 by 1080 at density 1, whatever the real
            /// screen is.
            /// </summary>
            public DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1920, 1080, 1);
        }

        public static IDeviceDisplay Current { get; } = new Display();
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string CacheDirectory => Folder("cache");
        public static string AppDataDirectory => Folder("data");

        /// <summary>
        /// Both folders sit under the system temp folder and are created on each read, unlike
        /// MAUI's per-app platform folders.
        /// </summary>
        static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FlowController", name)).FullName;
    }

    public static class Preferences
    {
        /// <summary>
        /// Values live only in this static dictionary and are lost when the process ends, unlike
        /// MAUI Preferences, which persist on the device.
        /// </summary>
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static string Get(string key, string defaultValue)
        {
            lock (values)
            {
                return values.TryGetValue(key, out var v) ? v : defaultValue;
            }
        }

        public static void Set(string key, string value)
        {
            lock (values)
            {
                values[key] = value;
            }
        }

        public static void Clear()
        {
            lock (values)
            {
                values.Clear();
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus { Granted }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            /// <summary>
            /// Every permission reports Granted at once and no prompt is shown, unlike MAUI, which
            /// asks the platform.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Bluetooth : BasePermission { }
        public class LocationWhenInUse : BasePermission { }
        public class StorageWrite : BasePermission { }
    }

    public static class MainThread
    {
        public static bool IsMainThread => UiThread.Current?.IsCurrent == true;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                UiThread.Require().Post(_ => action(), null);
            }
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }
            return UiThread.Require().Invoke(() =>
            {
                action();
                return true;
            });
        }
    }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
        IDispatcherTimer CreateTimer();
    }

    public interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }
        bool IsRepeating { get; set; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public sealed class Dispatcher : IDispatcher
    {
        readonly UiThread thread;

        internal Dispatcher(UiThread thread) => this.thread = thread;

        public static IDispatcher GetForCurrentThread() => UiThread.Current is { IsCurrent: true } t ? t.Dispatcher : null;

        public bool IsDispatchRequired => !thread.IsCurrent;

        public bool Dispatch(Action action)
        {
            thread.Post(_ => action(), null);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiThread.Timer(thread);
    }

    public static class DispatcherExtensions
    {
        public static void StartTimer(this IDispatcher dispatcher, TimeSpan interval, Func<bool> callback)
        {
            var timer = dispatcher.CreateTimer();
            timer.Interval = interval;
            timer.IsRepeating = true;
            timer.Tick += (s, e) =>
            {
                if (!callback())
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }
    }
}
