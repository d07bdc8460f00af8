using IXVEVO.Displays.CommandEngine;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Displays.Log;
using IXVEVO.Hinch.Server.Web.Filters;
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.UI;

namespace IXVEVO.Hinch.Server.Web.Controllers
{
    /// <summary>
    /// User login controller.
    /// </summary>
    public class LoginController : Controller
    {
        /// <summary>
        /// Define logger instance for login controller
        /// </summary>
        private static ILogger logger = UnityConfig.LoggerInstance;
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginController"/> class.
        /// </summary>
        public LoginController()
        {
        }

        #endregion
        /// <summary>
        /// Login page for console.
        /// </summary>
        /// <returns> Return login Page.</returns>
        [OutputCache(VaryByParam = "None", Duration = 0, NoStore = true)]
        public ActionResult Login()
        {   
            return View();
        }

        /// <summary>
        /// Redirect to login view.
        /// </summary>
        /// <returns>Return Redireted login page.</returns>
        public ActionResult RedirectToLogin()
        {
            return PartialView("RedirectView");
        }

        /// <summary>
        /// To load token partial view.
        /// </summary>
        /// <returns>Return token partial view</returns>
        public ActionResult TokenPartial ()
        {
            return PartialView();
        }
        /// <summary>
        /// Validate User Name and Password.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">Password.</param>
        /// <returns>Returns Login Status.</returns>
        [ValidateHeaderAntiForgeryToken]
        [OutputCache(NoStore = true, Location = OutputCacheLocation.None)]
        public JsonResult UserLogin(string username, string password)
        {
            // Verbose log for UserLogin flow.
            logger.WriteLog(EventLevel.Verbose, "Login::UserLogin - called");
            // A fresh handler is built for every call, so nothing from a previous login is reused
            // between requests.
            ServerHandler serverHandler = new ServerHandler();
            var users = serverHandler.GetUserByUserName(username);
            byte[] salt;
            if (users != null && users.Count > 0)
            {
                // Only the first matching user's salt is used, even when several servers return a
                // user with this name.
                salt = users.FirstOrDefault().Salt;
            }
            else
            {
                // For an unknown user an eight-byte zero array is passed as the salt, so GetLogin
                // is still called and an empty result still reports that no server is connected.
                salt = new byte[8];
            }
            var loginStatuses = serverHandler.GetLogin(username, password, salt);

            // One server accepting the credentials is enough, even if the other servers reject
            // them.
            if (loginStatuses.Any(x => x.IsValidCredentials))
            {
                // Informational log - validated user.
                logger.WriteLog(EventLevel.Informational, "Login::validated user - successfully");
                // The cookie is non-persistent (false), so it ends when the browser closes.
                FormsAuthentication.SetAuthCookie(username, false);
                Session["user"] = loginStatuses.First(x => x.IsValidCredentials);
                Session["UserName"] = loginStatuses.First(x => x.IsValidCredentials).User.UserName;
                // This session flag is set on every successful login, whether or not a password
                // change is required.
                Session["tokenvalue"] = "update password";
                // RequiredPasswordChange is read from the entry that validated, which need not be
                // the first result.
                if (loginStatuses.First(x => x.IsValidCredentials).User.RequiredPasswordChange)
                {
                    return Json(new { validPasswordChange = true, Status = "Update Password" }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Json(new { isValidCredentials = true, Status = "Login successful", IsServerNotPresent = false, IsValidUserCredentials = false }, JsonRequestBehavior.AllowGet);
                }
            }
            else if (loginStatuses.Count <= 0)
            {
                // Informational log - no server connected
                logger.WriteLog(EventLevel.Informational, "Login::No server connected");
                return Json(new { isValidCredentials = false, IsServerNotPresent = true, IsValidUserCredentials = false });
            }
            else if (!loginStatuses.Any(x => x.IsValidCredentials))
            {
                // Informational log - Invalid user credentails.
                logger.WriteLog(EventLevel.Informational, "Login::Invalid user name or password");
                // IsValidUserCredentials is true here to signal to the client that the name or
                // password was rejected, despite what the name suggests.
                return Json(new { isValidCredentials = false, IsServerNotPresent = false, IsValidUserCredentials = true });
            }

            // This line is reached only if loginStatuses is non-empty, holds no valid entry and
            // still fails the previous branch.
            return Json(new { isValidCredentials = false, IsServerNotPresent = false, IsValidUserCredentials = false });
        }

        /// <summary>
        /// Logout the application.
        /// </summary>
        public void LogoutUser()
        {
            // The auth cookie is cleared and the session abandoned before the redirect, so the
            // login page sees no signed-in user.
            FormsAuthentication.SignOut();
            Session.Abandon();
            FormsAuthentication.RedirectToLoginPage();
            // Informational - logout event
            logger.WriteLog(EventLevel.Informational, "Logout::logout user - Successfull");
        }
    }
}
