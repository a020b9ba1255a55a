// Stand-in for .NET MAUI hosting (MauiApp, MauiAppBuilder, UseMauiApp, ConfigureFonts): the platform gets the app from MauiApp.Services.
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IApplication
    {
    }
}

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection
    {
        void AddFont(string filename, string alias = null);
    }

    public sealed class MauiAppBuilder
    {
        internal Type ApplicationType;
        internal readonly Dictionary<string, string> Fonts = new Dictionary<string, string>();

        public MauiApp Build() => new MauiApp(this);
    }

    public sealed class MauiApp : IServiceProvider
    {
        readonly MauiAppBuilder builder;
        object application;

        internal MauiApp(MauiAppBuilder builder) => this.builder = builder;

        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new MauiAppBuilder();

        public IServiceProvider Services => this;

        object IServiceProvider.GetService(Type serviceType)
        {
            if (serviceType == typeof(IApplication) && builder.ApplicationType != null)
            {
                return application ??= Activator.CreateInstance(builder.ApplicationType);
            }
            return null;
        }
    }

    public static class FontsMauiAppBuilderExtensions
    {
        sealed class FontCollection : IFontCollection
        {
            readonly MauiAppBuilder builder;

            public FontCollection(MauiAppBuilder builder) => this.builder = builder;

            public void AddFont(string filename, string alias = null) => builder.Fonts[alias ?? Path.GetFileNameWithoutExtension(filename)] = filename;
        }

        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection> configureDelegate)
        {
            configureDelegate?.Invoke(new FontCollection(builder));
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.ApplicationType = typeof(TApp);
            return builder;
        }
    }
}
