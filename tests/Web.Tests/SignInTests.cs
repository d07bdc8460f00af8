/*
 * Drives the console's sign-in flow end to end: credential checks, forced password change, session
 * expiry and sign-out. It also starts a second server process that holds its own user store. All
 * tests share one running server and its accounts, so parallel test execution is turned off for
 * the assembly. SecondServer copies the built server into a temp folder under another name and
 * blocks until it reports it is connected; the caller must kill that process and delete the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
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
                    // A bad password and an unknown user get identical answers, both with the
                    // IsValidUserCredentials flag set.
                    Assert.Equal(true, answer["IsValidUserCredentials"]);
                }

                // No session was created, so the dashboard answers with a 302 redirect rather than
                // content.
                Assert.Equal(HttpStatusCode.Found, console.Get("Dashboard").StatusCode);
            }
        }

        [Fact]
        public void UserWhoMustChangePasswordChangesItAndSignsInWithTheNewOne()
        {
            using (var console = new ConsoleClient())
            {
                // validPasswordChange marks a sign-in that is held until the password changes. The
                // failed changes below are told apart by which tuple item is false: Item3 for a
                // wrong old password, Item2 for a weak new one, and Item4 for reusing the old one.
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
                // The old password now draws the same refusal answer an unknown user gets.
                Assert.Equal(true, console.SignIn("operator", "Change@123")["IsValidUserCredentials"]);
            }
        }

        [Fact]
        public void UserOfASecondServerIsLedToThePasswordChangeAndCommandsGoOnWhenThatServerStops()
        {
            var server = SecondServer("{\"Users\": [{\"UserName\": \"operator2\", \"Salt\": \"CAcGBQQDAgE=\", \"PasswordHash\": \"8mrl4nJzHqVSWiMCc9Lc8LImkbZ8vLicCfpaRlkJBVp=\", \"RequiredPasswordChange\": true}]}");
            try
            {
                using (var console = new ConsoleClient())
                {
                    // The first answer comes from DMS-01, which does not know the user.
                    var answer = console.SignIn("operator2", "Change@123");
                    // Up to 20 retries, 100 ms apart (about 2 seconds in all), keep asking while
                    // the answer still carries the refusal flag, until DMS-02's reply arrives.
                    for (var i = 0; i < 20 && answer.ContainsKey("IsValidUserCredentials"); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        answer = console.SignIn("operator2", "Change@123");
                    }

                    Assert.Equal(true, answer["validPasswordChange"]);
                }
            }
            finally
            {
                // WaitForExit lets the process end before its folder, which holds the copied
                // files, is deleted.
                server.Kill();
                server.WaitForExit();
                Directory.Delete(server.StartInfo.WorkingDirectory, true);
            }

            // With DMS-02 stopped, a VCP command to the first monitor must still succeed, again
            // retried up to 20 times.
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var monitor = console.Monitors().First();
                var command = new[] { "vcpId", "12", "vcpValue", "34", "monitorId", monitor["MonitorId"], "serialNumber", monitor["SerialNumber"], "monitorCount", "1" };
                var result = console.PostJson("DisplayStatus/SendVCPCommands", command)["result"];
                // Using true.Equals keeps the loop running when result is null or not a bool.
                for (var i = 0; i < 20 && !true.Equals(result); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    result = console.PostJson("DisplayStatus/SendVCPCommands", command)["result"];
                }

                Assert.Equal(true, result);
            }
        }

        /// <summary>Starts a copy of the stand-in server as DMS-02 with the store given, and waits until it is connected.</summary>
        private static Process SecondServer(string store)
        {
            var built = Environment.GetEnvironmentVariable("STAND_IN");
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DMS-02-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // The config is copied with every DMS-01 replaced by DMS-02, so the copy runs under
            // its own name beside the first server.
            File.WriteAllText(Path.Combine(folder, "DisplayServer.exe.config"), File.ReadAllText(Path.Combine(built, "DisplayServer.exe.config")).Replace("DMS-01", "DMS-02"));
            File.WriteAllText(Path.Combine(folder, "store.json"), store);
            var server = Process.Start(new ProcessStartInfo("mono", "DisplayServer.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // Blocks until a line starting with Connected is read; if the output ends first, the
            // process is returned anyway.
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("Connected"))
            {
            }

            return server;
        }

        [Fact]
        public void ScriptRequestIsRefusedWhenTheSessionEndsOrAfterSignOut()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                Assert.Equal(HttpStatusCode.OK, console.Get("Dashboard/Refresh").StatusCode);
                var monitor = console.Monitors().First();
                // Marking the session cookie expired stops the cookie container from sending it,
                // and the server treats this as an ended session. Script requests then get 401
                // instead of a redirect.
                console.Cookies.GetCookies(ConsoleClient.BaseUrl)["ASP.NET_SessionId"].Expired = true;
                Assert.Equal(HttpStatusCode.Unauthorized, console.Get("Dashboard/Refresh").StatusCode);
                var text = "Expired " + Guid.NewGuid().ToString("N");
                Assert.Equal(HttpStatusCode.Unauthorized, console.Post("DisplayStatus/SendMessage", "message", text, "monitorId", monitor["MonitorId"], "serialNumber", monitor["SerialNumber"], "count", "1").StatusCode);
                // The unique text lets StandInPrinted show that the refused message never reached
                // the server.
                Assert.False(ConsoleClient.StandInPrinted(text));

                // Signing in again gives a fresh session, so the redirect checked next comes from
                // sign-out rather than from the expired cookie.
                console.SignIn("admin", "Admin@123");
                Assert.Equal(HttpStatusCode.Found, console.Get("Login/LogoutUser").StatusCode);
                var refused = console.Get("Dashboard/Refresh");
                Assert.Equal(HttpStatusCode.Found, refused.StatusCode);
                // The Location header may be absolute, so the base URL is cut back to a slash
                // before checking that the path begins with /Login.
                Assert.StartsWith("/Login", refused.Headers.Location.OriginalString.Replace(ConsoleClient.BaseUrl.ToString(), "/"));
            }
        }
    }
}
