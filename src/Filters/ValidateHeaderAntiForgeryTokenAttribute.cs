using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Log;
using System;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace IXVEVO.Hinch.Server.Web.Filters
{
    /// <summary>
    /// Takes the token from a request header rather than a form field, so requests sent from script
    /// can be checked as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ValidateHeaderAntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
    {
        private static readonly ILogger logger = UnityConfig.LoggerInstance;

        #region IAuthorizationFilter Members  
        
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }

            HttpContextBase context = filterContext.HttpContext;
            var cookie = context.Request.Cookies[AntiForgeryConfig.CookieName];
            // A missing cookie passes null, and validation then fails. Validate throws on any
            // missing or mismatched token, which stops the request.
            // Mono's FastCGI host hands on header names with their underscores turned into dashes.
            AntiForgery.Validate((cookie != null) ? cookie.Value : null,
                context.Request.Headers["__RequestVerificationToken"] ?? context.Request.Headers["--RequestVerificationToken"]);
        }
        #endregion  
    }
}
