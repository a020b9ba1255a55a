using Microsoft.Maui.Controls;
using System.Net.Http;
using System.Numerics;
using ScottPlot.Maui;
using ScottPlot.Plottables;

namespace FlowController
{
    public partial class MainPage : ContentPage
    {
        private sealed partial class dz
        {
            public dz()
            {
            }
        }
    }
}
