/*
 * Checks the DisplayStatus list filters and the CSV export against the full monitor list of the
 * same session. Each filter's rows must equal, in the same order, the subset of all rows that its
 * predicate keeps. The export test saves the export fields, posts a selection and reads the
 * generated file back.
 */
using System;
using System.Linq;
using Xunit;
using Row = System.Collections.Generic.Dictionary<string, string>;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class DisplayStatusTests
    {
        [Fact]
        public void EachFilterReturnsOnlyTheMatchingRows()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                console.Page("DisplayStatus");
                var all = console.Monitors();
                // Each pair holds a form filter and the predicate that must pick the same rows
                // from all. Repeated status keys with empty values must be ignored, adGroupId 3
                // must keep only the viewer's rows, and the search must match model or serial
                // regardless of case.
                var filters = new[]
                {
                    Tuple.Create(new[] { "status", "ON", "status", "", "status", "", "status", "" }, (Func<Row, bool>)(x => x["Status"] == "ON")),
                    Tuple.Create(new[] { "status", "Not Connected" }, (Func<Row, bool>)(x => x["Status"] == "Not Connected")),
                    Tuple.Create(new[] { "dropdownFilter", "Manufacturer", "dropdownFilterValue", "LENOVO" }, (Func<Row, bool>)(x => x["Manufacturer"] == "LEN")),
                    Tuple.Create(new[] { "dropdownFilter", "Tags", "dropdownFilterValue", "Lobby" }, (Func<Row, bool>)(x => x["Tags"].Contains("Lobby"))),
                    Tuple.Create(new[] { "adGroupId", "3" }, (Func<Row, bool>)(x => x["UserName"] == "viewer")),
                    Tuple.Create(new[] { "searchFilter", "z2" }, (Func<Row, bool>)(x => x["Model"].ToUpper().Contains("Z2") || x["SerialNumber"].ToUpper().Contains("Z2"))),
                };

                foreach (var filter in filters)
                {
                    var rows = console.Monitors(filter.Item1);
                    Assert.NotEmpty(rows);
                    // Assert.Equal on sequences also compares order, so a filter must not reorder
                    // the rows.
                    Assert.Equal(all.Where(filter.Item2).Select(x => x["SerialNumber"]), rows.Select(x => x["SerialNumber"]));
                }

                // Only the first three dropdown entries are checked, so the list may hold more.
                Assert.Equal(new[] { "All Displays", "Lobby", "Finance" }, ((System.Collections.ArrayList)ConsoleClient.Json(console.Get("DisplayStatus/GetDropdownList?value=3"))["data"]).Cast<string>().Take(3));
            }
        }

        [Fact]
        public void ExportReturnsTheCsvWithTheUsersFieldsOrAsksForThem()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var monitors = console.Monitors().Take(2).ToList();
                var selection = monitors.SelectMany(x => new[] { "monitorIdList", x["MonitorId"], "serialList", x["SerialNumber"] }).ToArray();
                Assert.Equal(true, console.PostJson("Dashboard/ApplyExportSettings", "userName", "admin", "checkedFields", "SerialNumber", "checkedFields", "HostIP")["Item1"]);

                Assert.Equal(true, console.PostJson("DisplayStatus/ExportToExcel", selection)["result"]);
                // Splitting on \n and trimming each line removes the \r of CRLF endings, and the
                // earlier Trim drops the trailing blank line.
                var csv = console.Page("DisplayStatus/DownloadFile").Trim().Split('\n').Select(x => x.Trim()).ToList();
                // The header follows the saved field order and spells the second column HostIp.
                Assert.Equal("SerialNumber,HostIp", csv[0]);
                Assert.Equal(monitors.Select(x => x["SerialNumber"] + "," + x["HostIp"]), csv.Skip(1));
            }

            using (var console = ConsoleClient.SignedIn("viewer", "Viewer@123"))
            {
                var monitor = console.Monitors().First();
                var answer = console.PostJson("DisplayStatus/ExportToExcel", "monitorIdList", monitor["MonitorId"], "serialList", monitor["SerialNumber"]);
                // The viewer is expected to get no file, with select true asking for export fields
                // to be chosen.
                Assert.Equal(false, answer["result"]);
                Assert.Equal(true, answer["select"]);
            }
        }
    }
}
