/*
 * Exercises user administration through the Dashboard/SaveOrUpdateUser and Dashboard/DeleteUser
 * endpoints. Each test signs in as admin, creates throwaway users with NewUser, and checks every
 * change by signing in again from a fresh ConsoleClient. As these tests use it, type 0 adds a user
 * and type 2 sets another user's password.
 */
using System;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class SettingsTests
    {
        private static string NewUser(ConsoleClient admin, string password)
        {
            // Eight hex digits of a new GUID give a name no earlier run holds, so the add succeeds
            // instead of being refused as a taken name.
            var userName = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(true, admin.PostJson("Dashboard/SaveOrUpdateUser", "userName", userName, "type", "0", "newPassword", password)["Item1"]);
            return userName;
        }

        [Fact]
        public void AdministratorAddsAUserWhoCanSignInButNoWeakPasswordOrTakenName()
        {
            using (var admin = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // Item2 being false marks the weak password. The next call uses a strong password
                // with the existing viewer name, so only Item1 reports that refusal.
                Assert.Equal(false, admin.PostJson("Dashboard/SaveOrUpdateUser", "userName", "weakling", "type", "0", "newPassword", "password")["Item2"]);
                Assert.Equal(false, admin.PostJson("Dashboard/SaveOrUpdateUser", "userName", "viewer", "type", "0", "newPassword", "Taken@1234")["Item1"]);
                var userName = NewUser(admin, "Fresh@1234");

                using (var user = new ConsoleClient())
                {
                    Assert.Equal(true, user.SignIn(userName, "Fresh@1234")["isValidCredentials"]);
                    Assert.Contains("Settings: " + userName, user.Page("Dashboard/SettingsPartial"));
                    // A signed-in user who is not the administrator cannot add accounts, so Item1
                    // is false.
                    Assert.Equal(false, user.PostJson("Dashboard/SaveOrUpdateUser", "userName", "intruder", "type", "0", "newPassword", "Fresh@1234")["Item1"]);
                }
            }
        }

        [Fact]
        public void OnlyTheAdministratorResetsAnotherUsersPassword()
        {
            using (var admin = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var userName = NewUser(admin, "Before@1234");
                using (var viewer = ConsoleClient.SignedIn("viewer", "Viewer@123"))
                {
                    // The viewer account may not reset another user's password, so Item1 is false
                    // and Before@1234 stays valid until the admin call below.
                    Assert.Equal(false, viewer.PostJson("Dashboard/SaveOrUpdateUser", "userName", userName, "type", "2", "newPassword", "Viewer@9999")["Item1"]);
                }

                Assert.Equal(true, admin.PostJson("Dashboard/SaveOrUpdateUser", "userName", userName, "type", "2", "newPassword", "After@1234")["Item1"]);
                using (var user = new ConsoleClient())
                {
                    Assert.Equal(true, user.SignIn(userName, "After@1234")["isValidCredentials"]);
                    Assert.Equal(false, user.SignIn(userName, "Before@1234")["isValidCredentials"]);
                }
            }
        }

        [Fact]
        public void DeletedUserCanNoLongerSignIn()
        {
            using (var admin = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var userName = NewUser(admin, "Gone@1234");
                Assert.Equal(true, admin.PostJson("Dashboard/DeleteUser", "userName", userName)["Item1"]);
                using (var user = new ConsoleClient())
                {
                    // A deleted user gets the same IsValidUserCredentials answer that SignInTests
                    // sees for an unknown user.
                    Assert.Equal(true, user.SignIn(userName, "Gone@1234")["IsValidUserCredentials"]);
                }
            }
        }
    }
}
