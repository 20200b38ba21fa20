// Stand-in for the Owin and Microsoft.AspNet.SignalR packages, which NuGet does not serve here.
// SignalR is not rebuilt: MapSignalR maps nothing, and the configuration only keeps its values.
using System;
using Microsoft.AspNet.SignalR.Configuration;

namespace Owin
{
    public interface IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            return app;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Configuration
{
    public interface IConfigurationManager
    {
        TimeSpan DisconnectTimeout { get; set; }
        TimeSpan? KeepAlive { get; set; }
        int? MaxIncomingWebSocketMessageSize { get; set; }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static IConfigurationManager Configuration { get; } = new ConfigurationManager();

        class ConfigurationManager : IConfigurationManager
        {
            public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
            public TimeSpan? KeepAlive { get; set; } = TimeSpan.FromSeconds(10);
            public int? MaxIncomingWebSocketMessageSize { get; set; } = 64 * 1024;
        }
    }
}
