// Stand-in for .NET MAUI hosting (MauiApp, MauiAppBuilder, UseMauiApp): the platform gets the app from MauiApp.Services.
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IApplication
    {
    }
}

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiAppBuilder
    {
        internal Type ApplicationType;

        public MauiApp Build() => new MauiApp(this);
    }

    public sealed class MauiApp : IServiceProvider
    {
        readonly MauiAppBuilder builder;
        object application;

        internal MauiApp(MauiAppBuilder builder) => this.builder = builder;

        public static MauiAppBuilder CreateBuilder() => new MauiAppBuilder();

        public IServiceProvider Services => this;

        object IServiceProvider.GetService(Type serviceType)
        {
            // Only IApplication is resolved, created once on first request; any other type gives
            // null, unlike MAUI's service container.
            if (serviceType == typeof(IApplication) && builder.ApplicationType != null)
            {
                return application ??= Activator.CreateInstance(builder.ApplicationType);
            }
            return null;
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
