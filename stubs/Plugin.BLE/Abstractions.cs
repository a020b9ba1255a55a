// Stand-in for Plugin.BLE 3.x: the types and members the app calls (CrossBluetoothLE, contracts, event args, parameters).
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        /// <summary>
        /// This gives the simulated stack from DeviceSimulator, which each Reset replaces, instead
        /// of the platform's own Bluetooth implementation.
        /// </summary>
        public static IBluetoothLE Current => Simulation.DeviceSimulator.Stack;
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum ConnectionParameterSet { None }

    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect, bool forceBleTransport, ConnectionParameterSet connectionParameterSet)
        {
            // The simulated link has no transport or connection-interval choices to make.
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Only two of Plugin.BLE's scan modes exist here; the library also has Passive and Balanced,
    /// so the numeric values differ from the library's.
    /// </summary>
    public enum ScanMode { LowPower, LowLatency }

    public interface IBluetoothLE
    {
        bool IsAvailable { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        bool IsScanning { get; }
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        byte[] Value { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanUpdate { get; }
        Task<(byte[] data, int resultCode)> ReadAsync();
        Task<int> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; set; }
    }
}
