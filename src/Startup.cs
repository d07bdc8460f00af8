/*
 * OWIN startup that maps SignalR hubs at their default path.
 */
using Microsoft.Owin;
using Owin;

namespace IXVEVO.Hinch.Server.Web
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.MapSignalR();
        }
    }
}
