using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using ScottPlot;
using System.Collections.ObjectModel;


#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;   // SolidColorBrush, FontWeights
using WinRT;
#endif


#if ANDROID
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Net.Wifi.Aware;
#endif

using IDevice = Plugin.BLE.Abstractions.Contracts.IDevice;


namespace FlowController;

public partial class MainPage : ContentPage
{
    private static int numberOfDevices = 15;
    private static readonly Regex MacNameRegex =
        new Regex(@"^Bluetooth\s+([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$", RegexOptions.Compiled);

    public static bluetoothVariables[] bluetooth = new bluetoothVariables[numberOfDevices];
    public static flowcontrollerDataVariables[] flowcontrollerVariables = new flowcontrollerDataVariables[numberOfDevices];
    public static rockerDataVariables[] rockerVariables = new rockerDataVariables[numberOfDevices];
    public static biosensorDataVariables[] biosensorVariables = new biosensorDataVariables[numberOfDevices];

    public class bluetoothVariables
    {
        public bool bluetoothConnected = false;
        public string text = " ";
        public string bleName = " ";
        public IDevice? connectedDevice;
        public List<IDevice> foundDevices = new List<IDevice>();
        public string deviceName = "";
        public bool firstCommunication = true;
        public int pendingExecutionStep = -1;
        public string pendingExecutionProgress = "";

        // Services and characteristics
        public IService? _dcService;                // "device control" service
        public ICharacteristic? _fcCharacteristic;  // "flow controller" characteristic
        public ICharacteristic? _rcCharacteristic;  // "rocker" characteristic
        public ICharacteristic? _bsCharacteristic;  // "biosensor" characteristic
        public bool _isCommunicating = false;

        public int deviceType = -1;
    }

    public class PlotDataPoint
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }

    public class flowcontrollerDataVariables
    {
        public double voltage = 0;
        public string text = "";
        public string voltageStr = "0";
        public string flowSPStr = "100";
        public double flow = 0;
        public bool onOff = false;
        public bool autoManual = false;
        public bool sd = false;
        public bool purge = false;
        public bool sdError = false;
        public string text2send = "";
        public bool flowSP_Sq_Visible = false;
        public bool waitTime_Sq_Visible = false;
        public bool waitVolume_Sq_Visible = false;
        public bool purge_Sq_Visible = false;
        public bool onOff_Sq_Visible = false;
        public bool datalog_Sq_Visible = false;
        public bool copyStep_Sq_Visible = false;
        public bool loop_Sq_Visible = false;
        public double batteryVoltage = 0;
        public int batteryPercent = 0;
        public int batteryVersion = 0;
        public bool batteryVisible = false;
        public string _wifiDownloadProgress = "0%";
        public ObservableCollection<PlotDataPoint> FlowData { get; } = new();
        public ObservableCollection<PlotDataPoint> VoltageData { get; } = new();
        public List<PlotDataPoint> _pendingFlowPoints = new();
        public List<PlotDataPoint> _pendingVoltagePoints = new();
        public DateTime _lastPendingSample = DateTime.MinValue;

        public DateTime _t0 = DateTime.Now;
        public bool changedState = false;
        public int panelSelected = 0;
        public bool _isPlottingViewActive = false;
        public bool _isSequenceActive = false;
        public bool _isDownloadingViaWifi = false;
        public string fileName = string.Empty;
        public ObservableCollection<SequenceStepItem> SequenceSteps { get; } = new();
        public bool _isReceivingHistory = false;
        public StringBuilder _historyRawText = new StringBuilder();
        public bool _historyRequested = false;
        public int _historyTotalExpected = 0;
        public DateTime _lastHistoryChunkTime = DateTime.MinValue;
        public int _historyElapsedSeconds = 0;
        public int _downsamplePhase = 0;
        public int _samplingCounter = 0;
        public double _storedFlowXMin = 0;
        public double _storedFlowXMax = 0;
        public double _storedFlowYMin = 0;
        public double _storedFlowYMax = 0;
        public double _storedVoltXMin = 0;
        public double _storedVoltXMax = 0;
        public double _storedVoltYMin = 0;
        public double _storedVoltYMax = 0;

        public bool _flowHasStoredLimits = false;
        public bool _voltageHasStoredLimits = false;

        public bool _flowAutoScale = true;
        public bool _voltageAutoScale = true;

        public bool _isSequenceRunning = false;
        public int _currentSequenceStep = 0;
        public Dictionary<int, string> _lastStepVisualState { get; } = new();
        public CancellationTokenSource? _sequenceCancellationToken;
        public DateTime _sequenceStepStartTime = DateTime.Now;
        public bool sendXEQ = false;
        public bool deviceHasSequence = false;
        public int _expectedSequenceSteps = 0;
    }

    public class rockerDataVariables
    {
        public string text = "";
        public int panelSelected = 0;
        public int angle = 0;
        public int rpm = 5; // Default RPM
        public string angleStr = "";
        public string rpmStr = "";
        public bool tareAngle = false;
        public string text2send = "";
        public double currentAngle = 0;
        public bool changedState = false;
        public bool moveToAngle_Sq_Visible = false;
        public bool waitTime_Sq_Visible = false;
        public bool speed_Sq_Visible = false;
        public bool loop_Sq_Visible = false;
        public bool copyStep_Sq_Visible = false;
        public ObservableCollection<SequenceStepItem> SequenceSteps { get; } = new();
        public bool _isSequenceRunning = false;
        public bool _isSequenceActive = false;
        public Dictionary<int, string> _lastStepVisualState { get; } = new();
        public int _currentSequenceStep = -1;
        public CancellationTokenSource? _sequenceCancellationToken;
        public DateTime _sequenceStepStartTime = DateTime.Now;
        public bool sendXEQ = false;
        public bool deviceHasSequence = false;
        public int _expectedSequenceSteps = 0;
    }

    public class biosensorDataVariables
    {
        public bool sd = false;
        public bool changedState = false;
        public string text = "";
        public int panelSelected = 0;
        public bool sdErrorShown = false;
        public bool sdError = false;
        public bool _isDownloadingViaWifi;
        public bool sdTogglePending = false;
        public DateTime sdToggleRequestedAt = DateTime.MinValue;

        public string lastFrame = "";
        public bool onOff = false;

        // Timer values
        public int restHours = 0;
        public int restMinutes = 0;
        public int restSeconds = 0;
        public int channel1IntervalHours = 1;
        public int channel1IntervalMinutes = 0;
        public int channel2IntervalHours = 1;
        public int channel2IntervalMinutes = 0;
        public bool channel1On = false;
        public bool channel2On = false;
        public string channel1Mode = "";
        public string channel2Mode = "";
        public string channel1Command = "";
        public string channel2Command = "";
        public string channel1Data = "";
        public string channel1TeerOhms = "--";
        public string channel2Data = "";
        public string channel2TeerOhms = "--";
        public string temperatureC = "--";
        public string channel1FrequencyHz = "12,5";
        public string channel1StopAfter = "-1";
        public string channel2FrequencyHz = "12,5";
        public string channel2StopAfter = "-1";
        public bool channel1StartPending = false;
        public bool channel2StartPending = false;
        public bool channel1StopPending = false;
        public bool channel2StopPending = false;
        public DateTime channel1StartRequestedAt = DateTime.MinValue;
        public DateTime channel2StartRequestedAt = DateTime.MinValue;
        public DateTime channel1StopRequestedAt = DateTime.MinValue;
        public DateTime channel2StopRequestedAt = DateTime.MinValue;
        public DateTime channel1StopFirstFalseAt = DateTime.MinValue;
        public DateTime channel2StopFirstFalseAt = DateTime.MinValue;

        // Live plot data
        public ObservableCollection<PlotDataPoint> Channel1PlotData { get; } = new();
        public ObservableCollection<PlotDataPoint> Channel2PlotData { get; } = new();

        // Temperature plot data
        public ObservableCollection<PlotDataPoint> TemperaturePlotData { get; } = new();
        public double _lastPlottedTemperature = double.NaN;

        public bool _ch1HasStoredLimits = false;
        public bool _ch2HasStoredLimits = false;
        public double _storedCh1XMin = 0;
        public double _storedCh1XMax = 0;
        public double _storedCh1YMin = 0;
        public double _storedCh1YMax = 0;
        public double _storedCh2XMin = 0;
        public double _storedCh2XMax = 0;
        public double _storedCh2YMin = 0;
        public double _storedCh2YMax = 0;

        public DateTime _plotT0 = DateTime.Now;

        // Accumulated received data buffer for the current session.
        public StringBuilder outputBuffer = new StringBuilder();

        public bool _ch1AutoScale = true;
        public bool _ch2AutoScale = true;

        public double channel1LastPlottedValue = double.NaN;
        public double channel2LastPlottedValue = double.NaN;
    }

    private static readonly HashSet<string> BiosensorBlockStarters =
    new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TEER", "PH", "GLU", "LAC", "0" };
}
