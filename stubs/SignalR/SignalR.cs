// Stand-in for SignalR 2's server (its packages cannot be had here): hubs whose client calls are
// delivered to the browsers' pages by long polling under ~/signalr/ (connect, poll, and the script
// client at hubs with SignalR 2's $.connection API).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        protected Hub()
        {
            // SignalR 2 gives Hub a settable Clients that its hub pipeline assigns for each call;
            // this stub's get-only property is filled in the constructor instead, so a hub made
            // with new can already call its clients.
            Clients = new HubConnectionContext(MessageBus.HubName(GetType()));
        }

        public IHubConnectionContext<dynamic> Clients { get; }
    }

    /// <summary>
    /// SignalR 2's interface also has AllExcept, Client, Clients, Group, Groups and Users; this
    /// stub has only All and User.
    /// </summary>
    public interface IHubConnectionContext<T>
    {
        T All { get; }

        T User(string userId);
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    internal class ConnectionManager : IConnectionManager
    {
        public IHubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(MessageBus.HubName(typeof(T)));
        }
    }

    internal class HubContext : IHubContext
    {
        public HubContext(string hub)
        {
            Clients = new HubConnectionContext(hub);
        }

        public IHubConnectionContext<dynamic> Clients { get; }
    }

    internal class HubConnectionContext : IHubConnectionContext<object>
    {
        private readonly string hub;

        public HubConnectionContext(string hub)
        {
            this.hub = hub;
        }

        public dynamic All => new ClientProxy(hub, null);

        public dynamic User(string userId)
        {
            return new ClientProxy(hub, userId);
        }
    }

    /// <summary>A call such as Clients.All.receiveData(model) becomes a message for the listening pages.</summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly string hub;
        private readonly string user;

        public ClientProxy(string hub, string user)
        {
            this.hub = hub;
            this.user = user;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            MessageBus.Publish(user, new Dictionary<string, object> { { "hub", hub }, { "method", binder.Name }, { "args", args } });
            result = null;
            return true;
        }
    }

    /// <summary>A page's connection: the signed-in user of its requests and the messages that wait for its next poll.</summary>
    internal class Connection
    {
        public string User;
        public DateTime LastPoll = DateTime.Now;
        public readonly List<object> Messages = new List<object>();
        public readonly SemaphoreSlim Arrived = new SemaphoreSlim(0);
    }

    internal static class MessageBus
    {
        public static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();

        public static string HubName(Type hubType)
        {
            return char.ToLowerInvariant(hubType.Name[0]) + hubType.Name.Substring(1);
        }

        /// <summary>Queues the message for every connection, or for those of one user.</summary>
        public static void Publish(string user, object message)
        {
            foreach (var entry in Connections)
            {
                if (DateTime.Now - entry.Value.LastPoll > TimeSpan.FromMinutes(2))
                {
                    Connections.TryRemove(entry.Key, out _);
                }
                else if (user == null || string.Equals(user, entry.Value.User, StringComparison.OrdinalIgnoreCase))
                {
                    lock (entry.Value.Messages)
                    {
                        entry.Value.Messages.Add(message);
                    }

                    entry.Value.Arrived.Release();
                }
            }
        }
    }

    /// <summary>Takes the requests under signalr/, and makes no links to the application's actions.</summary>
    internal class HubRoute : Route
    {
        public HubRoute() : base("signalr/{*operation}", new HubRouteHandler())
        {
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;
        }
    }

    internal class HubRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new HubHandler(Convert.ToString(requestContext.RouteData.Values["operation"]));
        }
    }

    internal class HubHandler : HttpTaskAsyncHandler
    {
        /// <summary>
        /// Unlike SignalR 2's generated proxy, this script gives every hub an empty server object,
        /// so pages can only receive calls, and it always uses long polling.
        /// </summary>
        private const string Client = @"(function ($) {
    var root = '{root}', hub = { id: null };
    $.connection = { hub: hub };
    {hubs}.forEach(function (name) { $.connection[name] = { client: {}, server: {} }; });
    function poll() {
        $.ajax({ url: root + 'signalr/poll', type: 'POST', data: { connectionId: hub.id }, dataType: 'json', global: false })
            .done(function (messages) {
                messages.forEach(function (m) {
                    var proxy = $.connection[m.hub], handler = proxy && proxy.client[m.method];
                    if (handler) { handler.apply(proxy.client, m.args); }
                });
                poll();
            })
            .fail(function () { setTimeout(poll, 5000); });
    }
    hub.start = function () {
        return $.ajax({ url: root + 'signalr/connect', type: 'POST', dataType: 'json', global: false })
            .then(function (answer) { hub.id = answer.id; poll(); });
    };
})(jQuery);";

        private readonly string operation;

        public HubHandler(string operation)
        {
            this.operation = operation;
        }

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            var user = context.User?.Identity?.Name ?? "";
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            switch (operation)
            {
                case "hubs":
                    var hubs = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(x => x.GetReferencedAssemblies().Any(y => y.Name == typeof(Hub).Assembly.GetName().Name))
                        .SelectMany(x => x.GetTypes()).Where(x => typeof(Hub).IsAssignableFrom(x) && !x.IsAbstract).Select(MessageBus.HubName);
                    context.Response.ContentType = "application/javascript";
                    context.Response.Write(Client.Replace("{root}", VirtualPathUtility.ToAbsolute("~/")).Replace("{hubs}", serializer.Serialize(hubs)));
                    break;
                case "connect":
                    var id = Guid.NewGuid().ToString("N");
                    MessageBus.Connections[id] = new Connection { User = user };
                    context.Response.ContentType = "application/json";
                    context.Response.Write(serializer.Serialize(new { id }));
                    break;
                case "poll":
                    if (!MessageBus.Connections.TryGetValue(context.Request["connectionId"] ?? "", out var connection))
                    {
                        context.Response.StatusCode = 404;
                        break;
                    }

                    connection.User = user;
                    connection.LastPoll = DateTime.Now;
                    await connection.Arrived.WaitAsync(TimeSpan.FromSeconds(20));
                    connection.LastPoll = DateTime.Now;
                    while (connection.Arrived.Wait(0))
                    {
                    }

                    List<object> messages;
                    lock (connection.Messages)
                    {
                        messages = connection.Messages.ToList();
                        connection.Messages.Clear();
                    }

                    context.Response.ContentType = "application/json";
                    context.Response.Write(serializer.Serialize(messages));
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }
    }
}

namespace Owin
{
    using System.Web.Routing;
    using Microsoft.AspNet.SignalR;

    /// <summary>
    /// Empty in this stub, unlike OWIN's IAppBuilder, which has Properties, Use, Build and New.
    /// </summary>
    public interface IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        /// <summary>Answers SignalR's requests under ~/signalr/, ahead of the application's other routes.</summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            // SignalR 2's MapSignalR adds OWIN middleware to app; this stub ignores app and
            // instead puts a route first in ASP.NET's route table.
            RouteTable.Routes.Insert(0, new HubRoute());
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>The application that the OWIN start-up class configures.</summary>
    public class AppBuilder : global::Owin.IAppBuilder
    {
    }
}
