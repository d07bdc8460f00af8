using System;
using System.Linq;
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class SignInTests
    {
        [Fact]
        public void AdministratorSignsInAndReachesTheDashboard()
        {
            using (var console = new ConsoleClient())
            {
                Assert.Equal(true, console.SignIn("admin", "Admin@123")["isValidCredentials"]);
                Assert.Contains("<h2>Dashboard</h2>", console.Page("Dashboard"));
            }
        }

        [Fact]
        public void WrongPasswordOrUnknownUserIsRefused()
        {
            using (var console = new ConsoleClient())
            {
                foreach (var answer in new[] { console.SignIn("admin", "admin@123"), console.SignIn("nobody", "Admin@123") })
                {
                    Assert.Equal(false, answer["isValidCredentials"]);
                    Assert.Equal(true, answer["IsValidUserCredentials"]);
                }

                Assert.Equal(HttpStatusCode.Found, console.Get("Dashboard").StatusCode);
            }
        }

        [Fact]
        public void UserWhoMustChangePasswordChangesItAndSignsInWithTheNewOne()
        {
            using (var console = new ConsoleClient())
            {
                Assert.Equal(true, console.SignIn("operator", "Change@123")["validPasswordChange"]);
                var wrongOld = console.PostJson("Dashboard/SaveOrUpdateUser", "userName", "operator", "password", "Wrong@123", "type", "1", "newPassword", "Changed@456");
                Assert.Equal(false, wrongOld["Item3"]);
                var weak = console.PostJson("Dashboard/SaveOrUpdateUser", "userName", "operator", "password", "Change@123", "type", "1", "newPassword", "weakpass");
                Assert.Equal(false, weak["Item2"]);
                var same = console.PostJson("Dashboard/SaveOrUpdateUser", "userName", "operator", "password", "Change@123", "type", "1", "newPassword", "Change@123");
                Assert.Equal(false, same["Item4"]);
                var saved = console.PostJson("Dashboard/SaveOrUpdateUser", "userName", "operator", "password", "Change@123", "type", "1", "newPassword", "Changed@456");
                Assert.Equal(true, saved["Item1"]);
            }

            using (var console = new ConsoleClient())
            {
                Assert.Equal(true, console.SignIn("operator", "Changed@456")["isValidCredentials"]);
                Assert.Equal(true, console.SignIn("operator", "Change@123")["IsValidUserCredentials"]);
            }
        }

        [Fact]
        public void ScriptRequestIsRefusedWhenTheSessionEndsOrAfterSignOut()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                Assert.Equal(HttpStatusCode.OK, console.Get("Dashboard/Refresh").StatusCode);
                console.Cookies.GetCookies(ConsoleClient.BaseUrl)["ASP.NET_SessionId"].Expired = true;
                Assert.Equal(HttpStatusCode.Unauthorized, console.Get("Dashboard/Refresh").StatusCode);

                console.SignIn("admin", "Admin@123");
                Assert.Equal(HttpStatusCode.Found, console.Get("Login/LogoutUser").StatusCode);
                var refused = console.Get("Dashboard/Refresh");
                Assert.Equal(HttpStatusCode.Found, refused.StatusCode);
                Assert.StartsWith("/Login", refused.Headers.Location.OriginalString.Replace(ConsoleClient.BaseUrl.ToString(), "/"));
            }
        }
    }
}
