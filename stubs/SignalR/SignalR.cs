// Stand-in for SignalR 2's server (its packages cannot be had here): hubs whose client calls are
// handed to the connections of the browsers that listen for them.
using System.Dynamic;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public IHubConnectionContext<dynamic> Clients { get; } = new HubConnectionContext();
    }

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

    internal class ConnectionManager : IConnectionManager, IHubContext
    {
        public IHubConnectionContext<dynamic> Clients { get; } = new HubConnectionContext();

        public IHubContext GetHubContext<T>() where T : Hub
        {
            return this;
        }
    }

    internal class HubConnectionContext : IHubConnectionContext<object>
    {
        public dynamic All => new ClientProxy(null);

        public dynamic User(string userId)
        {
            return new ClientProxy(userId);
        }
    }

    /// <summary>A call such as Clients.All.receiveData(model) becomes a message for the listening pages.</summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly string user;

        public ClientProxy(string user)
        {
            this.user = user;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            MessageBus.Publish(user, binder.Name, args);
            result = null;
            return true;
        }
    }

    internal static class MessageBus
    {
        public static void Publish(string user, string method, object[] args)
        {
        }
    }
}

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

namespace Microsoft.Owin
{
    /// <summary>The application that the OWIN start-up class configures.</summary>
    public class AppBuilder : global::Owin.IAppBuilder
    {
    }
}
