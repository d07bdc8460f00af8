/*
 * Action filter that checks the ASP.NET session before each action runs. A request with no "user"
 * entry, or in a new session, is stopped: a normal request is redirected to the login page, and an
 * AJAX request gets an empty body plus an AjaxPermissionDenied flag in HttpContext.Items. When a
 * user is stored, an updateSession call is pushed over the SignalR hub to that user's clients.
 */
using System;
using System.Web;
using System.Web.Mvc;

using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Hinch.Server.Web.WebHub;

using Microsoft.AspNet.SignalR;

namespace IXVEVO.Hinch.Server.Web
{
    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public class CheckSessionTimeOutAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var ctx = HttpContext.Current;
            if (ctx.Session != null)
            {
                // A new session counts as timed out even if a user is stored. Setting Result makes
                // MVC skip the action.
                if (ctx.Session["user"] == null || ctx.Session.IsNewSession)
                {
                    if (filterContext.HttpContext.Request.IsAjaxRequest())
                    {
                        filterContext.HttpContext.Response.ClearContent();

                        //AJAX Response - through a flag   
                        filterContext.HttpContext.Items["AjaxPermissionDenied"] = true;
                        filterContext.Result = new EmptyResult();
                    }
                    else
                    {
                        //NON-AJAX Response - use the RedirectResult function to redirect to a new page
                        filterContext.Result = new RedirectResult("~/Login");
                    }
                }

                if (ctx.Session["user"] != null)
                {
                    var loginStatus = ctx.Session["user"] as LoginStatusDto;

                    if (loginStatus != null)
                    {
                        var hub = GlobalHost.ConnectionManager.GetHubContext<SignalRHub>();
                        var userName = loginStatus.User.UserName;

                        // The client method is resolved by name at run time, and every connection
                        // for that user name receives it.
                        hub.Clients.User(userName).updateSession(userName);
                    }
                }
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
