using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.ObjectModel;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.Maui.Devices;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        public readonly static int CAPABILITIES_INTERVAL = 7;
        public readonly static int PUMP_INTERVAL = 15;

        public ObservableCollection<SequenceStepItem> Sequence { get; } = new ObservableCollection<SequenceStepItem>();
        public ObservableCollection<PumpProgram> Programs { get; } = new ObservableCollection<PumpProgram>();
        public bool HasPrograms { get; set; } = true;
        public bool IsConnected { get; set; } = false;
        public string BlePairButtonLabel { get; set; } = "Pair";

        private bool _isSequenceRunning = false;
        private CancellationTokenSource? _sequenceCts;

        private readonly IBluetoothLE _ble;
        private readonly IAdapter _adapter;
        private IDevice? _device;
        private ICharacteristic? _characteristic;  // BLE characteristic to communicate with

        public MainPage()
        {
            InitializeComponent();

            _ble = CrossBluetoothLE.Current;
            _adapter = _ble.Adapter;

            _adapter.DeviceDiscovered += async (s, args) =>
            {
                if (_device == null &&
                    !string.IsNullOrEmpty(args.Device.Name) &&
                    args.Device.Name.Contains("kamoer", StringComparison.OrdinalIgnoreCase))
                {
                    _device = args.Device;
                    await ConnectAsync();
                    return;
                }

                // Log the other devices nearby
                var name = string.IsNullOrWhiteSpace(args.Device.Name) ? "(unnamed)" : args.Device.Name;
                Debug.WriteLine($"Found {name} ({args.Device.Id})");
            };

            ProgramsView.ItemsSource = Programs;
            BlePairButton.Text = BlePairButtonLabel;

            #if WINDOWS
                HasPrograms = true;
                LoadProgramsFromIni_Windows();
            #else
                HasPrograms = true;
                LoadPrograms();
            #endif

            var glyph = "Hyper-H SERIES (HHxxx)";
            HSeriesDisplay.Text = glyph;
            HSeriesDisplay.Text = "Hyper-H SERIES (HHxxx)";

            BindingContext = this;
        }

        #region TreeView events

        private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            Window_CheckProgram();
            Application.Current.Dispatcher.Dispatch(() => UpdateParentAvailableCheckBox());
        }

        private void ParentCheckBox_Loaded(object sender, EventArgs e)
        {
            if (sender is CheckBox cb && cb.BindingContext is SequenceStepItem header)
            {
                bool hasAvailable = header.Children.Any(opt => opt.IsAvailable);
                cb.IsVisible = hasAvailable;
                cb.IsEnabled = hasAvailable;
            }
        }

        private void UpdateParentAvailableCheckBox()
        {
            foreach (var root in SequenceTree.RootNodes)
            {
                FindAndUpdateParentCheckBox(root);
            }
        }

        private void FindAndUpdateParentCheckBox(TreeViewNode<SequenceStepItem> node)
        {
            foreach (var child in node.Children)
            {
                FindAndUpdateParentCheckBox(child);
            }
        }

        #endregion

        #region Device handling

        async Task ConnectAsync()
        {
            try
            {
                BlePairButton.IsEnabled = false;
                BlePairButton.Text = "Pairing…";
                BlePairButtonLabel = BlePairButton.Text;
                await _adapter.ConnectToDeviceAsync(_device);
                OnConnected();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("connectToDevice error: " + ex.Message);
                BlePairButton.Text = "Pair Failed";
                BlePairButtonLabel = BlePairButton.Text;
            }
            finally
            {
                BlePairButton.IsEnabled = true;
            }
        }

        async Task DisconnectAsync()
        {
            try
            {
                await _adapter.DisconnectDeviceAsync(_device);
                await StopSequenceAsync();

                IsConnected = false;
                _characteristic = null;
                _device = null;

                BlePairButton.Text = "Pair";
                BlePairButtonLabel = BlePairButton.Text;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("disconnectDevice error: " + ex.Message);
                BlePairButton.Text = "Pair Failed";
                BlePairButtonLabel = BlePairButton.Text;
            }
        }

        async void OnBlePairButtonClicked(object? sender, EventArgs e)
        {
            // Reset the border around the pair button
            foreach (var child in ((StackLayout)BlePairButton.Parent).Children)
            {
                if (child is Border bo && Math.Abs(CAPABILITIES_INTERVAL - bo.StrokeThickness) < .1)
                    bo.Stroke = Colors.White;
            }

            if (BlePairButton.Text != "Pair")
            {
                await DisconnectAsync();
                return;
            }

            var state = _ble.State;
            if (state != BluetoothState.On)
            {
                Debug.WriteLine("Bluetooth off");
                BlePairButton.Text = "Bluetooth Off";
                BlePairButtonLabel = BlePairButton.Text;
                return;
            }

            BlePairButton.Text = "Scanning…";
            BlePairButtonLabel = BlePairButton.Text;
            await _adapter.StartScanningForDevicesAsync();
        }

        void OnConnected()
        {
            IsConnected = true;
            UpdateTreeForConnectedDevice();
            CheckConnectedCapabilities();
            BlePairButton.Text = "Unpair";
            BlePairButtonLabel = BlePairButton.Text;
        }

        #endregion

        #region Fetch capabilities

        void CheckConnectedCapabilities()
        {
            // Predefined pump-firmware queries. Doing this automatically
            // lets the user see the supported commands in the tree.
            Sequence.ToList().ForEach(node =>
            {
                if (node.Children != null && node.Children.Count > 0)
                    node.Children.ToList().ForEach(item =>
                    {
                        if (item.Id == "B" && !item.IsSelected) // capabilities command
                        {
                            item.IsSelected = true;
                            _ = RunSingleStepAsync(item); // no wait here
                        }
                    });
            });

            // List all the pumps' programs
            Sequence.ToList().ForEach(node =>
            {
                if (node.Children != null && node.Children.Count > 0)
                    node.Children.ToList().ForEach(item =>
                    {
                        ((SequenceStepItem)item).PassChild = _characteristic;
                        if (item.Id == "Program 0")
                        {
                            item.IsSelected = true;
                            _ = RunProgram0CapabilityNode(item); // no wait here
                        }
                    });
            });
        }

        void UpdateTreeForConnectedDevice()
        {
            Application.Current.Dispatcher.Dispatch(() => UpdateParentAvailableCheckBox());
        }

        #endregion
    }
}
