/*
 * Exercises the maintenance actions of the console: tags, screen profiles and uploaded monitors
 * are created, read back, changed and deleted within one signed-in session. Names and serials
 * carry a random Guid part, so repeated runs never collide with rows left over from earlier runs.
 * Results come back as JSON, read either through PostJson or through List, which deserializes a
 * posted list into dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class MaintenanceTests
    {
        private static List<Dictionary<string, object>> List(ConsoleClient console, string path)
        {
            var response = console.Post(path);
            // JavaScriptSerializer returns numbers as boxed values, which is why callers call
            // ToString on ids before posting them.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TagIsAddedRenamedAndDeletedOneOrSeveralAtOnce()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // Each name is a letter followed by 32 hex digits, so the GetTags result can be
                // narrowed to exactly these three tags.
                var names = new[] { "A", "B", "C" }.Select(x => x + Guid.NewGuid().ToString("N")).ToArray();
                foreach (var name in names)
                {
                    Assert.Equal(true, console.PostJson("Dashboard/SaveTag", "tagName", name)["Item1"]);
                }

                var tags = List(console, "Dashboard/GetTags").Where(x => names.Contains((string)x["TagName"])).ToList();
                // Exactly three matches show that no save was lost or duplicated.
                Assert.Equal(3, tags.Count);
                var renamed = "Renamed" + names[0];
                Assert.Equal(true, console.PostJson("Dashboard/UpdateTag", "tagId", tags[0]["TagId"].ToString(), "tagUniqueName", (string)tags[0]["TagUniqueName"], "tagName", renamed)["Item1"]);
                Assert.Contains(List(console, "Dashboard/GetTags"), x => (string)x["TagName"] == renamed);

                // The renamed tag is still deleted by its original unique name, which the rename
                // is expected to keep.
                Assert.Equal(true, console.PostJson("Dashboard/DeleteTag", "tagUniqueName", (string)tags[0]["TagUniqueName"])["Item1"]);
                Assert.Equal(true, console.PostJson("Dashboard/DeleteMultipleTags", "tagList", (string)tags[1]["TagUniqueName"], "tagList", (string)tags[2]["TagUniqueName"])["Item1"]);
                var left = List(console, "Dashboard/GetTags").Select(x => (string)x["TagName"]).ToList();
                Assert.DoesNotContain(renamed, left);
                // Intersecting with the original names also checks that the two batch-deleted tags
                // are gone.
                Assert.Empty(left.Intersect(names));
                // Deleting an already deleted tag must report false.
                Assert.Equal(false, console.PostJson("Dashboard/DeleteTag", "tagUniqueName", (string)tags[0]["TagUniqueName"])["Item1"]);
            }
        }

        [Fact]
        public void ProfileIsSavedLoadedUpdatedAndDeleted()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var name = "Profile" + Guid.NewGuid().ToString("N");
                // Indexed keys such as adjustValues[0].Id bind as a list, with each Id paired with
                // the Value that follows it.
                var values = new[] { "adjustValues[0].Id", "16", "adjustValues[0].Value", "35", "adjustValues[1].Id", "98", "adjustValues[1].Value", "826", "adjustValues[2].Id", "18", "adjustValues[2].Value", "false" };
                Assert.Equal(true, console.PostJson("Dashboard/SaveProfile", values.Concat(new[] { "profileName", name }).ToArray())["Item1"]);
                var profile = List(console, "Dashboard/GetProfiles").Single(x => (string)x["ProfileName"] == name);
                // The unique name is escaped because it goes into a query string.
                var load = "Dashboard/NewProfilePartial?profileId=" + profile["ProfileId"] + "&profileName=" + name + "&profileUniqueName=" + Uri.EscapeDataString((string)profile["ProfileUniqueName"]);

                var editor = console.Page(load);
                Assert.Contains("value=\"35\"", editor);
                // The editor is expected to show the stored 826 as the selected option, with
                // display text 5.
                Assert.Contains("<option value=\"826\" selected=\"selected\">5</option>", editor);
                Assert.Contains("class=\"profileUse\" /> Contrast", editor);

                // Only the entry equal to "35" becomes "45", and the id and unique name are added
                // so the update targets the same profile.
                var update = values.Select(x => x == "35" ? "45" : x).Concat(new[] { "profileName", name, "profileId", profile["ProfileId"].ToString(), "profileUniqueName", (string)profile["ProfileUniqueName"] }).ToArray();
                Assert.Equal(true, console.PostJson("Dashboard/UpdateProfile", update)["Item1"]);
                Assert.Contains("value=\"45\"", console.Page(load));

                Assert.Equal(true, console.PostJson("Dashboard/DeleteProfile", "profileUniqueName", (string)profile["ProfileUniqueName"])["Item1"]);
                Assert.DoesNotContain(List(console, "Dashboard/GetProfiles"), x => (string)x["ProfileName"] == name);
            }
        }

        [Fact]
        public void UploadedCsvMonitorsAreStoredListedAndCanBeDeleted()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var serials = new[] { "UP" + Guid.NewGuid().ToString("N").Substring(0, 6), "UP" + Guid.NewGuid().ToString("N").Substring(0, 6) };
                var csv = "Manufacturer,ModelNumber,SerialNumber\nDEL,U2720Q," + serials[0] + "\nLEN,P27h," + serials[1] + "\n";
                // The same content under a .txt name is expected to be refused.
                Assert.Equal(false, ConsoleClient.Json(console.Upload("Dashboard/Upload", "monitors.txt", csv))["Item1"]);
                Assert.Equal(true, ConsoleClient.Json(console.Upload("Dashboard/Upload", "monitors.csv", csv))["Item1"]);

                // The console takes the stand-in's update on a thread of its own, as an open page would receive it.
                var listed = new List<Dictionary<string, string>>();
                // Polls every 100 ms, at most 50 times (about 5 seconds), until both uploaded
                // serials appear in the list.
                for (var i = 0; i < 50 && listed.Count < 2; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    listed = console.Monitors().Where(x => serials.Contains(x["SerialNumber"])).ToList();
                }

                Assert.Equal(new[] { "U2720Q", "P27h" }, listed.Select(x => x["Model"]));
                Assert.All(listed, x => Assert.Equal("Not Connected", x["Status"]));
                Assert.Contains("data-serial-number=\"" + serials[0] + "\" data-status=\"Unknown\"", console.Page("Dashboard/Maintenance"));
                var search = console.Page("DisplayStatus/ListPartial?searchFilter=" + serials[1].ToLower());
                // The lower-cased search is expected to match regardless of case and to list only
                // the second serial.
                Assert.Equal(new[] { serials[1] }, serials.Where(search.Contains));

                // One serial is sent as onboarded and the other as disconnected, so both lists are
                // covered by a single delete.
                Assert.Equal(true, console.PostJson("DisplayStatus/DeleteMonitors", "onBoardedSerialNumbers", serials[0], "disconnectedSerialNumbers", serials[1])["result"]);
                Assert.Empty(serials.Where(console.Page("DisplayStatus/ListPartial").Contains));
                Assert.Empty(console.Monitors().Where(x => serials.Contains(x["SerialNumber"])));
                Assert.Empty(serials.Where(console.Page("Dashboard/Maintenance").Contains));
                // After DisplayStatus is reloaded, the deleted rows must still be absent.
                console.Page("DisplayStatus");
                Assert.Empty(console.Monitors().Where(x => serials.Contains(x["SerialNumber"])));
            }
        }
    }
}
