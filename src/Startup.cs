/*
 * Maps SignalR onto the OWIN pipeline, then sets global timeouts and the WebSocket message limit,
 * printing any failure instead of rethrowing.
 */
using System;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Configuration;
using Owin;

namespace PosServer
{
    public class Startup
    {
        
        public Startup() { }
        public void Configuration( IAppBuilder app)
        {
            try
            {
                Console.WriteLine("Server starting");
                app.MapSignalR();
            
                // The disconnect timeout is set first because setting it resets keep-alive, and
                // keep-alive must stay at most a third of it, here 10 of 30 seconds.
                GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(30);
                GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(10);
                IConfigurationManager config = GlobalHost.Configuration;
            
                config.MaxIncomingWebSocketMessageSize = null;
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
