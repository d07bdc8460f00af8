/*
 * Handles the application's lifetime. At start it logs, calls Startup.Configuration with a new
 * AppBuilder, maps the routes and starts the socket listener. At end it stops the listener, and
 * after each request it turns a request flagged AjaxPermissionDenied into an empty 401 reply.
 */
using System.Diagnostics.Tracing;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.Owin;

namespace IXVEVO.Hinch.Server.Web
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            UnityConfig.LoggerInstance.WriteLog(EventLevel.Informational, "MvcApplication::Application_Start");
            new Startup().Configuration(new AppBuilder());
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Attribute routes are added ahead of Default because the route table is tried in
            // order. An empty path falls through to Login/Login with no id.
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Login", action = "Login", id = UrlParameter.Optional });
            ServerSocketListener.Start();
        }

        protected void Application_End()
        {
            ServerSocketListener.Stop();
        }

        /// <summary>
        /// A script request whose session has ended is answered 401, so that the site script opens the
        /// login page.
        /// </summary>
        protected void Application_EndRequest()
        {
            if (Context.Items["AjaxPermissionDenied"] is bool denied && denied)
            {
                Response.Clear();
                Response.StatusCode = 401;
                // Without this, forms authentication would turn the 401 into a redirect, and the
                // script would get the login page instead of the status.
                Response.SuppressFormsAuthenticationRedirect = true;
            }
        }
    }
}
