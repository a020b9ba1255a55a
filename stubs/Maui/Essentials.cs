// Stand-in for .NET MAUI Essentials (DeviceInfo, DeviceDisplay, FileSystem, Permissions, Preferences, MainThread) on a desktop.
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.Devices
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform MacCatalyst { get; } = new DevicePlatform("MacCatalyst");
        public static DevicePlatform WinUI { get; } = new DevicePlatform("WinUI");
        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string name;

        DeviceIdiom(string name) => this.name = name;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");
        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");
        public static DeviceIdiom Unknown { get; } = new DeviceIdiom("Unknown");

        public bool Equals(DeviceIdiom other) => name == other.name;
        public override bool Equals(object obj) => obj is DeviceIdiom other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);
        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.WinUI;
        public static DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public static Version Version { get; } = new Version(10, 0, 19041, 0);
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
    }

    public interface IDeviceDisplay
    {
        DisplayInfo MainDisplayInfo { get; }
    }

    public static class DeviceDisplay
    {
        sealed class Display : IDeviceDisplay
        {
            public DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1920, 1080, 1, DisplayOrientation.Landscape);
        }

        public static IDeviceDisplay Current { get; } = new Display();
        public static DisplayInfo MainDisplayInfo => Current.MainDisplayInfo;
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string CacheDirectory => Folder("cache");
        public static string AppDataDirectory => Folder("data");

        static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FlowController", name)).FullName;
    }

    public static class Preferences
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IPreferences Default { get; } = new Store();

        public static bool ContainsKey(string key) => Default.ContainsKey(key);
        public static void Remove(string key) => Default.Remove(key);
        public static void Clear() => Default.Clear();
        public static string Get(string key, string defaultValue) => Default.Get(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Default.Get(key, defaultValue);
        public static int Get(string key, int defaultValue) => Default.Get(key, defaultValue);
        public static double Get(string key, double defaultValue) => Default.Get(key, defaultValue);
        public static void Set(string key, string value) => Default.Set(key, value);
        public static void Set(string key, bool value) => Default.Set(key, value);
        public static void Set(string key, int value) => Default.Set(key, value);
        public static void Set(string key, double value) => Default.Set(key, value);

        sealed class Store : IPreferences
        {
            public bool ContainsKey(string key, string sharedName = null)
            {
                lock (values)
                {
                    return values.ContainsKey(key);
                }
            }

            public void Remove(string key, string sharedName = null)
            {
                lock (values)
                {
                    values.Remove(key);
                }
            }

            public void Clear(string sharedName = null)
            {
                lock (values)
                {
                    values.Clear();
                }
            }

            public void Set<T>(string key, T value, string sharedName = null)
            {
                lock (values)
                {
                    if (value == null)
                    {
                        values.Remove(key);
                    }
                    else
                    {
                        values[key] = value;
                    }
                }
            }

            public T Get<T>(string key, T defaultValue, string sharedName = null)
            {
                lock (values)
                {
                    return values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
                }
            }
        }
    }

    public interface IPreferences
    {
        bool ContainsKey(string key, string sharedName = null);
        void Remove(string key, string sharedName = null);
        void Clear(string sharedName = null);
        void Set<T>(string key, T value, string sharedName = null);
        T Get<T>(string key, T defaultValue, string sharedName = null);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Bluetooth : BasePermission { }
        public class LocationWhenInUse : BasePermission { }
        public class StorageRead : BasePermission { }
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

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (IsMainThread)
            {
                return Task.FromResult(func());
            }
            return UiThread.Require().Invoke(func);
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => IsMainThread ? funcTask() : UiThread.Require().Invoke(funcTask).Unwrap();

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => IsMainThread ? funcTask() : UiThread.Require().Invoke(funcTask).Unwrap();
    }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
        IDispatcherTimer CreateTimer();
    }

    public interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }
        bool IsRepeating { get; set; }
        bool IsRunning { get; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public sealed class Dispatcher : IDispatcher
    {
        readonly UiThread thread;

        Dispatcher(UiThread thread) => this.thread = thread;

        public static IDispatcher GetForCurrentThread() => UiThread.Current is { IsCurrent: true } t ? new Dispatcher(t) : null;

        public bool IsDispatchRequired => !thread.IsCurrent;

        public bool Dispatch(Action action)
        {
            thread.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            var timer = CreateTimer();
            timer.Interval = delay;
            timer.IsRepeating = false;
            timer.Tick += (s, e) => action();
            timer.Start();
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

        public static Task DispatchAsync(this IDispatcher dispatcher, Action action) => dispatcher.DispatchAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> DispatchAsync<T>(this IDispatcher dispatcher, Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            dispatcher.Dispatch(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }
    }
}
