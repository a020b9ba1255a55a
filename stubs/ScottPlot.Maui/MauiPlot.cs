// Stand-in for ScottPlot.Maui: MauiPlot, a headless MAUI view over the real ScottPlot Plot, rendered off-screen at the view's size.
using Microsoft.Maui.Controls;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.Maui
{
    public class MauiPlot : View, IPlotControl
    {
        public const int DefaultWidth = 800;
        public const int DefaultHeight = 400;

        public MauiPlot()
        {
            UserInputProcessor = new UserInputProcessor(this);
            Multiplot = new Multiplot(Plot);
        }

        public Plot Plot { get; private set; } = new Plot();
        public IMultiplot Multiplot { get; set; }
        public UserInputProcessor UserInputProcessor { get; }
        public IPlotMenu Menu { get; set; }
        public GRContext GRContext => null;
        public float DisplayScale { get; set; } = 1;

        public int PixelWidth => Width > 0 ? (int)Width : DefaultWidth;
        public int PixelHeight => Height > 0 ? (int)Height : DefaultHeight;

        // Renders the plot at the view's size, as drawing it on screen would, so that pixel/coordinate conversions match it.
        public void Refresh() => Multiplot.Render(PixelWidth, PixelHeight);

        public void SavePng(string path) => Plot.SavePng(path, PixelWidth, PixelHeight);

        public void Reset() => Reset(new Plot());

        public void Reset(Plot plot)
        {
            var old = Plot;
            Plot = plot;
            Multiplot.Reset(plot);
            old?.Dispose();
        }

        public void ShowContextMenu(Pixel position)
        {
        }

        public void SetCursor(Cursor cursor)
        {
        }

        public float DetectDisplayScale() => DisplayScale;
    }
}
