/*
 * Checks that the dashboard agrees with the monitor list and keeps chart and theme state, driving
 * the signed-in console through ConsoleClient. Counts are scraped from data-count attributes and
 * compared with counts computed from the rows Monitors() returns. Chart posts change state that a
 * later page load must show, so each test posts first and reloads after. The hub tests start a
 * poll before acting, so the update pushed in reply already has a poll waiting for it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Reads the digits that follow the element whose data-count equals name, e.g.
        /// data-count="DisplayStatus.OnCount"&gt;7&lt; gives 7; the name is escaped because of its
        /// dots, and when nothing matches the group is empty and int.Parse throws.
        /// </summary>
        private static int Count(string dashboard, string name)
        {
            return int.Parse(Regex.Match(dashboard, "data-count=\"" + Regex.Escape(name) + "\">(\\d+)<").Groups[1].Value);
        }

        [Fact]
        public void DashboardCountsAreThoseOfTheListedMonitors()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var dashboard = console.Page("Dashboard");
                var monitors = console.Monitors();

                Assert.NotEmpty(monitors);
                Assert.Equal(monitors.Count(x => x["Status"] == "ON"), Count(dashboard, "DisplayStatus.OnCount"));
                // ON and not ON split the rows between them, so the two status counts must add up
                // to the list length.
                Assert.Equal(monitors.Count(x => x["Status"] != "ON"), Count(dashboard, "DisplayStatus.DisconnectedCount"));
                Assert.Equal(monitors.Count(x => new[] { "IXVEVO", "HPN", "HWP" }.Contains(x["Manufacturer"].ToUpper())), Count(dashboard, "Manufacture.HpMonitorCount"));
                // 8760 is 365 × 24, and the comparison is inclusive, so an age of exactly 8760
                // already counts.
                Assert.Equal(monitors.Count(x => int.Parse(x["BackLightAge"]) >= 8760), Count(dashboard, "BackLightHours.AboveOneYearCount"));
            }
        }

        [Fact]
        public void DrillDownFromAChartListsOnlyTheMatchingMonitors()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // Each filter holds, in order, the chart value, chart name, operator, initial
                // value and final value; the equality filter leaves both bounds at 0.
                foreach (var filter in new[] { new[] { "DELL", "Manufacturer", "=", "0", "0" }, new[] { "Backlight Age", "Backlight Age", "range", "720", "4320" } })
                {
                    console.PostJson("Dashboard/FilterChart", "filter", filter[0], "filterName", filter[1], "operatorFilter", filter[2], "initialValue", filter[3], "finalValue", filter[4]);
                    var page = console.Page("DisplayStatus");
                    Assert.Contains("data-filter=\"" + filter[0] + "\"", page);

                    var monitors = console.Monitors("filter", filter[0], "filterName", filter[1], "operatorFilter", filter[2], "initialValue", filter[3], "finalValue", filter[4]);
                    Assert.NotEmpty(monitors);
                    // A manufacturer filter is checked against the stored code rather than the
                    // label in filter[0], and a range filter keeps ages from 720 up to but not
                    // including 4320.
                    Assert.All(monitors, x => Assert.True(filter[1] == "Manufacturer" ? x["Manufacturer"] == "DEL" : int.Parse(x["BackLightAge"]) >= 720 && int.Parse(x["BackLightAge"]) < 4320));
                    // Matching the count of the unfiltered list shows that no matching row was
                    // dropped, not only that every returned row matches.
                    Assert.Equal(monitors.Count, console.Monitors().Count(x => filter[1] == "Manufacturer" ? x["Manufacturer"] == "DEL" : int.Parse(x["BackLightAge"]) >= 720 && int.Parse(x["BackLightAge"]) < 4320));
                }
            }
        }

        [Fact]
        public void ClosedSwitchedAndCheckedChartsStaySoAfterAReload()
        {
            using (var console = ConsoleClient.SignedIn("viewer", "Viewer@123"))
            {
                console.Post("Dashboard/ChartClose", "chartName", "Manufacturer");
                console.Post("Dashboard/ChartSwitch", "chartName", "DisplayStatus", "chartType", "HorizontalBarGraph");
                var dashboard = console.Page("Dashboard");
                Assert.DoesNotContain("data-chart=\"Manufacturer\"", dashboard);
                Assert.Contains("class=\"chart HorizontalBarGraph\" data-chart=\"DisplayStatus\"", dashboard);

                // The checked fields name the charts to show, so the reload brings the closed
                // chart back and hides any chart that is not listed.
                Assert.Equal(true, console.PostJson("Dashboard/UpdateChartSettings", "checkedFields", "Manufacturer", "checkedFields", "DisplayStatus")["Item1"]);
                dashboard = console.Page("Dashboard");
                Assert.Contains("data-chart=\"Manufacturer\"", dashboard);
                Assert.DoesNotContain("data-chart=\"BacklightAge\"", dashboard);
            }
        }

        [Fact]
        public void ThemeChangesOnEveryPage()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                try
                {
                    console.PostJson("Dashboard/ChangeTheme", "theme", "skin-black");
                    Assert.Contains("<body class=\"skin-black\"", console.Page("DisplayStatus"));
                }
                finally
                {
                    // Runs even when the assertion fails, so skin-blue is restored for the tests
                    // that follow.
                    console.PostJson("Dashboard/ChangeTheme", "theme", "skin-blue");
                }
            }
        }

        /// <summary>Sends a power mode (VCP D6) from one page and returns the On count that the other page's poll receives.</summary>
        private static int ReceivedOnCount(ConsoleClient watcher, string connection, ConsoleClient sender, string[] target, string powerMode)
        {
            // The poll is started before the command is sent, so the count pushed in reply finds a
            // poll already waiting.
            var poll = watcher.PollHub(connection);
            sender.PostJson("DisplayStatus/SendVCPCommands", target.Concat(new[] { "vcpId", "D6", "vcpValue", powerMode }).ToArray());
            var messages = watcher.ReceiveUntil(connection, poll, "receiveCount");
            // The lazy .*? takes the first OnCount after receiveCount, not one from a later
            // message in the same batch.
            return int.Parse(Regex.Match(messages, "\"receiveCount\".*?\"OnCount\":(\\d+)").Groups[1].Value);
        }

        [Fact]
        public void PoweringAMonitorOffAndOnChangesTheCountsAnotherPageReceives()
        {
            using (var watcher = ConsoleClient.SignedIn("admin", "Admin@123"))
            using (var sender = ConsoleClient.SignedIn("viewer", "Viewer@123"))
            {
                var on = Count(watcher.Page("Dashboard"), "DisplayStatus.OnCount");
                var connection = watcher.ConnectHub();
                var target = new[] { "monitorId", sender.Monitors().Single(x => x["SerialNumber"] == "CN002")["MonitorId"], "serialNumber", "CN002", "monitorCount", "1" };
                try
                {
                    // Power mode 5 is expected to lower the On count by one and to mark CN002 Not
                    // Connected.
                    Assert.Equal(on - 1, ReceivedOnCount(watcher, connection, sender, target, "5"));
                    Assert.Equal("Not Connected", sender.Monitors().Single(x => x["SerialNumber"] == "CN002")["Status"]);
                }
                finally
                {
                    // Sent in finally, so the monitor is switched back even if the checks above
                    // fail, and the count must return to the baseline.
                    Assert.Equal(on, ReceivedOnCount(watcher, connection, sender, target, "1"));
                }
            }
        }

        [Fact]
        public void UpdateSessionReachesOnlyTheActingUsersWaitingPoll()
        {
            using (var admin = ConsoleClient.SignedIn("admin", "Admin@123"))
            using (var viewer = ConsoleClient.SignedIn("viewer", "Viewer@123"))
            {
                var adminPoll = admin.PollHub(admin.ConnectHub());
                var viewerPoll = viewer.PollHub(viewer.ConnectHub());
                // The pause lets both polls reach the server before the post, so a message to
                // either user would be caught.
                System.Threading.Thread.Sleep(500);

                admin.Post("Dashboard/GetServerDateTime");

                Assert.True(adminPoll.Wait(5000));
                Assert.Contains("\"method\":\"updateSession\",\"args\":[\"admin\"]", adminPoll.Result);
                // A wait that times out after one second shows the viewer's poll received nothing.
                Assert.False(viewerPoll.Wait(1000));
            }
        }
    }
}
