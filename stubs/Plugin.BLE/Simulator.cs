// Stand-in for Plugin.BLE: a simulated Bluetooth stack, the devices' GATT link, and the devices' Wi-Fi access point on 127.0.0.1.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation
{
    public static class DeviceSimulator
    {
        static readonly object gate = new object();
        static readonly Timer ticker;
        static SimulatedDevice[] devices = Array.Empty<SimulatedDevice>();
        static SimulatedDevice wifiDevice;
        static TcpListener server;
        static bool bluetoothOn;
        static int ticking;

        static DeviceSimulator()
        {
            Reset();
            ticker = new Timer(_ => Tick(), null, 100, 100);
        }

        internal static SimulatedBluetooth Stack { get; private set; }

        public static IReadOnlyList<SimulatedDevice> Devices => devices;

        public static void Reset()
        {
            lock (gate)
            {
                foreach (var device in devices)
                    device.Drop();
                devices = new SimulatedDevice[]
                {
                    new FlowControllerDevice("FlowController_01", "24:0A:C4:1F:30:01", true),
                    new SimulatedDevice(null, "5C:F3:70:A1:22:9E"),
                    new FlowControllerDevice("FlowController_02", "24:0A:C4:1F:30:02", false),
                    new RockerDevice("Rocker_01", "24:0A:C4:2B:51:01"),
                    new SimulatedDevice("Bluetooth 24:0A:C4:82:43:4A", "24:0A:C4:82:43:4A"),
                    new RockerDevice("Rocker_02", "24:0A:C4:2B:51:02"),
                    new BiosensorDevice("Biosensor_01", "24:0A:C4:3C:72:01", true),
                    new BiosensorDevice("Biosensor_02", "24:0A:C4:3C:72:02", false),
                };
                Stack = new SimulatedBluetooth();
                bluetoothOn = true;
                wifiDevice = null;
            }
        }

        // Switching Bluetooth off drops every connection, as the operating system does.
        public static bool BluetoothOn
        {
            get => bluetoothOn;
            set
            {
                bluetoothOn = value;
                if (!value)
                    foreach (var device in devices)
                        device.Drop();
            }
        }

        public static SimulatedDevice Find(string name) => devices.FirstOrDefault(d => d.Name != null && d.Name == name);

        // Joining a network that is not there leaves the machine on no device network.
        public static bool JoinWifi(string deviceName)
        {
            var device = Find(deviceName);
            wifiDevice = device != null && device.HasWifi ? device : null;
            return wifiDevice != null;
        }

        public static string WifiServerUrl
        {
            get
            {
                lock (gate)
                {
                    if (server == null)
                    {
                        server = new TcpListener(IPAddress.Loopback, 0);
                        server.Start();
                        _ = ServeAsync(server);
                    }
                    return "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port;
                }
            }
        }

        static void Tick()
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1)
                return;
            try
            {
                foreach (var device in devices)
                    device.Tick();
            }
            finally
            {
                ticking = 0;
            }
        }

        static async Task ServeAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => AnswerAsync(client));
            }
        }

        // The device's access point: "/" answers while its network is joined, "/download" gives its stored history.
        static async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = ((await reader.ReadLineAsync()) ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    string path = request.Length > 1 ? request[1] : "";
                    var device = wifiDevice;
                    int code = device == null ? 503 : path == "/" || path == "/download" ? 200 : 404;
                    string body = code == 503 ? "No device network joined\n"
                        : code == 404 ? "Not found\n"
                        : path == "/" ? device.Name + "\n" : device.HistoryCsv();
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    string reason = code == 200 ? "OK" : code == 404 ? "Not Found" : "Service Unavailable";
                    string head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\n" +
                        $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(content);
                }
                catch (IOException) { }
            }
        }
    }

    internal sealed class SimulatedBluetooth : IBluetoothLE, IAdapter
    {
        CancellationTokenSource scan;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// This is always true here. Plugin.BLE reports whether the phone or PC actually has
        /// Bluetooth hardware the app can use.
        /// </summary>
        public bool IsAvailable => true;
        public bool IsOn => DeviceSimulator.BluetoothOn;
        public IAdapter Adapter => this;
        public bool IsScanning { get; private set; }
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;
        public IReadOnlyList<IDevice> ConnectedDevices => DeviceSimulator.Devices.Where(d => d.IsConnected).ToArray();

        // Every device in range advertises once, a connected one not at all; the scan then ends instead of idling to its timeout.
        public async Task StartScanningForDevicesAsync()
        {
            if (!IsOn)
                throw new InvalidOperationException("Bluetooth is off.");
            if (IsScanning)
                return;
            scan = new CancellationTokenSource();
            scan.CancelAfter(ScanTimeout);
            IsScanning = true;
            try
            {
                foreach (var device in DeviceSimulator.Devices.Where(d => !d.IsConnected).ToArray())
                {
                    await Task.Delay(40, scan.Token);
                    if (!IsOn)
                        break;
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                IsScanning = false;
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            scan?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters)
        {
            if (device is not SimulatedDevice simulated)
                throw new ArgumentException("Not a device of this adapter.", nameof(device));
            if (!IsOn)
                throw new InvalidOperationException("Bluetooth is off.");
            // Once the type and power checks pass, connecting takes a fixed 150 ms and cannot time
            // out or fail, unlike a real radio link.
            await Task.Delay(150);
            simulated.Connect();
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters)
        {
            var device = DeviceSimulator.Devices.FirstOrDefault(d => d.Id == deviceGuid)
                ?? throw new InvalidOperationException("No device with id " + deviceGuid + " in range.");
            await ConnectToDeviceAsync(device, connectParameters);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            (device as SimulatedDevice)?.Drop();
            return Task.CompletedTask;
        }
    }

    internal sealed class SimulatedService : IService
    {
        readonly ICharacteristic characteristic;

        public SimulatedService(ICharacteristic characteristic) => this.characteristic = characteristic;

        /// <summary>
        /// Every device with a link offers exactly this one service holding its one characteristic.
        /// A real device lists all of its GATT services, including the generic ones.
        /// </summary>
        public Guid Id { get; } = Guid.Parse("4fafc201-1fb5-459e-8fcc-c5c9c331914b");

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
            Task.FromResult<IReadOnlyList<ICharacteristic>>(new[] { characteristic });
    }

    internal sealed class SimulatedCharacteristic : ICharacteristic
    {
        readonly SimulatedDevice device;

        public SimulatedCharacteristic(SimulatedDevice device, Guid id, bool notifies)
        {
            this.device = device;
            Id = id;
            CanUpdate = notifies;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public byte[] Value { get; private set; } = Array.Empty<byte>();
        public bool CanRead => true;
        public bool CanWrite => true;
        public bool CanUpdate { get; }
        internal bool Updating { get; private set; }

        public Task<(byte[] data, int resultCode)> ReadAsync()
        {
            Value = device.Read(this);
            return Task.FromResult((Value, 0));
        }

        public Task<int> WriteAsync(byte[] data)
        {
            device.Write(this, data);
            return Task.FromResult(0);
        }

        public Task StartUpdatesAsync()
        {
            if (!CanUpdate)
                throw new InvalidOperationException("Characteristic does not notify.");
            // This only sets a flag; no descriptor is written to the device as Plugin.BLE does.
            // The 100 ms ticker then sends a status frame whenever it differs from the last one
            // sent, and since Connect clears that record, the first tick after this call always
            // notifies.
            Updating = true;
            return Task.CompletedTask;
        }

        internal void Notify(byte[] value)
        {
            Value = value;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }

    // A device in range. Its state advances with real time in 0.1 s steps, brought up to date on every access and by a 100 ms ticker.
    public class SimulatedDevice : IDevice
    {
        protected const string FlowControllerId = "beb5483e-36e1-4688-b7f5-ea07361b26a8";
        protected const string BiosensorId = "2e7f9a2e-1c77-4f95-a756-54c6d093f515";
        protected const string RockerId = "7c3e0b4d-ff84-4650-910c-ad5d7881ca48";

        readonly object gate = new object();
        readonly List<string> frames = new List<string>();
        readonly StringBuilder pending = new StringBuilder();
        readonly Guid characteristicId;
        readonly bool notifies;
        readonly long started = Stopwatch.GetTimestamp();
        SimulatedCharacteristic link;
        string notified;
        DateTime origin = DateTime.Now;

        protected readonly List<string> HistoryLines = new List<string>();
        protected readonly Random Noise;
        protected double Time;

        internal SimulatedDevice(string name, string address, string characteristicId = null, bool notifies = false)
        {
            Name = name;
            Id = Guid.Parse("00000000-0000-0000-0000-" + address.Replace(":", ""));
            this.characteristicId = characteristicId == null ? Guid.Empty : Guid.Parse(characteristicId);
            this.notifies = notifies;
            Noise = new Random(Id.GetHashCode());
        }

        public Guid Id { get; }
        public string Name { get; }
        public bool IsConnected { get; private set; }

        public IReadOnlyList<string> ReceivedFrames
        {
            get { lock (gate) return frames.ToArray(); }
        }

        // The status line a read would give now (a pending XEQ answer is left in place).
        public string Status
        {
            get { lock (gate) { Advance(); return StatusFrame(); } }
        }

        // The samples stored while data logging was on, as the Wi-Fi download lists them.
        public IReadOnlyList<string> History
        {
            get { lock (gate) { Advance(); return HistoryLines.ToArray(); } }
        }

        internal virtual bool HasWifi => false;
        protected virtual string HistoryHeader => "";
        protected DateTime Clock => origin.AddSeconds(Time);

        public Task<IReadOnlyList<IService>> GetServicesAsync()
        {
            lock (gate)
            {
                Check(null);
                IReadOnlyList<IService> services = link == null ? Array.Empty<IService>() : new IService[] { new SimulatedService(link) };
                return Task.FromResult(services);
            }
        }

        /// <summary>
        /// The requested size is granted without asking the device, clamped to the BLE range of 23
        /// to 517 bytes; for example, 1000 gives 517 and 10 gives 23. A real device may answer with
        /// a smaller MTU than requested.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue) =>
            Task.FromResult(Math.Clamp(requestValue, 23, 517));

        internal void Connect()
        {
            lock (gate)
            {
                if (IsConnected)
                    return;
                IsConnected = true;
                link = characteristicId == Guid.Empty ? null : new SimulatedCharacteristic(this, characteristicId, notifies);
                notified = null;
            }
        }

        internal void Drop()
        {
            lock (gate)
            {
                IsConnected = false;
                link = null;
                pending.Clear();
            }
        }

        internal byte[] Read(SimulatedCharacteristic from)
        {
            lock (gate)
            {
                Check(from);
                Advance();
                return Encoding.UTF8.GetBytes(Answer());
            }
        }

        // Frames may come in pieces; every frame the app writes ends with ';', '|' (a sequence) or is "!".
        internal void Write(SimulatedCharacteristic from, byte[] data)
        {
            lock (gate)
            {
                Check(from);
                Advance();
                pending.Append(Encoding.UTF8.GetString(data));
                string text = pending.ToString().Trim();
                if (!(text.EndsWith(';') || text.EndsWith('|') || text.EndsWith('!')))
                    return;
                pending.Clear();
                frames.Add(text);
                Handle(text);
            }
        }

        internal void Tick()
        {
            SimulatedCharacteristic target = null;
            string frame;
            lock (gate)
            {
                Advance();
                if (link == null || !link.Updating)
                    return;
                frame = StatusFrame();
                if (frame == notified)
                    return;
                notified = frame;
                target = link;
            }
            target.Notify(Encoding.UTF8.GetBytes(frame));
        }

        internal string HistoryCsv()
        {
            lock (gate)
            {
                Advance();
                return HistoryHeader + "\n" + string.Concat(HistoryLines.Select(l => l + "\n"));
            }
        }

        void Check(SimulatedCharacteristic from)
        {
            if (!IsConnected || (from != null && from != link))
                throw new InvalidOperationException((Name ?? "Device") + " is not connected.");
        }

        void Advance()
        {
            double now = (Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency;
            while (Time < now - 1e-6)
            {
                double dt = Math.Min(0.1, now - Time);
                Time += dt;
                Step(dt);
            }
        }

        protected virtual void Step(double dt) { }
        protected virtual void Handle(string frame) { }
        protected virtual string StatusFrame() => "";
        protected virtual string Answer() => StatusFrame();

        // The app sends its clock as yyyyMMdd_HHmmss; the device keeps time from it.
        protected void SetClock(string text)
        {
            if (DateTime.TryParseExact(text?.Trim(), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                origin = time.AddSeconds(-Time);
        }

        protected static double Num(string text) =>
            double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;

        protected static string F(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

        protected static int Bit(bool value) => value ? 1 : 0;
    }
}
