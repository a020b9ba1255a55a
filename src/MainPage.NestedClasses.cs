using System.Buffers.Binary;
using System.Net.Http;
using System.Numerics;
using System.Runtime.Versioning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
#endif
using ScottPlot;
using ScottPlot.Maui;
using ScottPlot.Plottables;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.Win32;
using Application = Microsoft.Maui.Controls.Application;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using Grid = Microsoft.Maui.Controls.Grid;
using Rectangle = Microsoft.Maui.Graphics.Rect;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        private sealed partial class HelperState
        {
        }

        private sealed partial class dz
        {
            public dz()
            {
            }
        }
    }
}
