// Stand-in for the part of Microsoft.Owin.Host.SystemWeb that starts an OWIN application: it finds
// the class named Startup in the assembly's root namespace and calls its Configuration once, when
// the first HttpApplication instance is set up. Registered under system.web/httpModules in Web.config.
using System;
using System.Web;
using Owin;

namespace OwinStand
{
    public sealed class OwinStartupModule : IHttpModule
    {
        static readonly object Gate = new object();
        static bool started;

        public void Init(HttpApplication context)
        {
            lock (Gate)
            {
                if (started) return;
                started = true;
                var assembly = typeof(OwinStartupModule).Assembly;
                var type = assembly.GetType(assembly.GetName().Name + ".Startup", true);
                var startup = Activator.CreateInstance(type);
                type.GetMethod("Configuration").Invoke(startup, new object[] { new AppBuilder() });
            }
        }

        public void Dispose()
        {
        }

        sealed class AppBuilder : IAppBuilder
        {
        }
    }
}
