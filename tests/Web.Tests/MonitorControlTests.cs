/*
 * Sends monitor control commands through the console and checks their effect, either by reading
 * feature values back or by ConsoleClient.StandInPrinted, which looks for a printed line. Target
 * builds every request: it finds the monitor by serial and appends its id, its serial and counts
 * of one after the caller's form fields. Value posts through Target to GetFeatureValue, and
 * Brightness builds the featureValues form that SetScreenAdjust takes. Tests change a value, then
 * read both the changed feature and one that must stay the same, or poll a status until it
 * settles.
 */
using System;
using System.Linq;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class MonitorControlTests
    {
        /// <summary>
        /// Single throws unless exactly one listed monitor has this serial; index 1 of the result
        /// holds the monitor id only when form is empty, which the MonitorControl links rely on.
        /// </summary>
        private static string[] Target(ConsoleClient console, string serialNumber, params string[] form)
        {
            var monitor = console.Monitors().Single(x => x["SerialNumber"] == serialNumber);
            return form.Concat(new[] { "monitorId", monitor["MonitorId"], "serialNumber", serialNumber, "monitorCount", "1", "count", "1" }).ToArray();
        }

        private static object Value(ConsoleClient console, string serialNumber, int featureEnum)
        {
            // The feature number is sent as its decimal string, and the value field of the JSON
            // reply is returned without conversion.
            return console.PostJson("DisplayStatus/GetFeatureValue", Target(console, serialNumber, "featureEnum", featureEnum.ToString()))["value"];
        }

        private static string[] Brightness(string value)
        {
            // Feature 16 takes the given value and feature 18 is sent with "false";
            // ScreenAdjustmentChangesOnlyTheSetValue expects that entry to leave feature 18
            // unchanged.
            return new[] { "featureValues[0].Id", "16", "featureValues[0].FeatureType", "Continuous", "featureValues[0].Value", value,
                "featureValues[1].Id", "18", "featureValues[1].FeatureType", "Continuous", "featureValues[1].Value", "false" };
        }

        [Fact]
        public void ScreenAdjustmentChangesOnlyTheSetValue()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // Feature 18 is read before the change so it can be compared afterwards.
                var contrast = Value(console, "LN004", 18);
                Assert.Equal(true, console.PostJson("DisplayStatus/SetScreenAdjust", Target(console, "LN004", Brightness("42")))["result"]);
                Assert.Equal(42, Value(console, "LN004", 16));
                Assert.Equal(contrast, Value(console, "LN004", 18));
            }
        }

        [Fact]
        public void AppliedProfileChangesTheMonitorsValues()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // Profile 2 is expected to set feature 16 to 100 and feature 18 to 80.
                Assert.Equal(true, console.PostJson("DisplayStatus/ApplyProfile", Target(console, "IX006", "profileId", "2", "profileUniqueName", "presentationProfile2"))["result"]);
                Assert.Equal(100, Value(console, "IX006", 16));
                Assert.Equal(80, Value(console, "IX006", 18));
            }
        }

        [Fact]
        public void VcpCommandAndMessageReachOnlyTheAddressedMonitors()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // vcpId is read as hex, so 12 addresses feature 18 (0x12), which both the printed
                // line and the read-back confirm.
                Assert.Equal(true, console.PostJson("DisplayStatus/SendVCPCommands", Target(console, "CN002", "vcpId", "12", "vcpValue", "33"))["result"]);
                Assert.True(ConsoleClient.StandInPrinted("CN002: feature 18 = 33"));
                Assert.Equal(33, Value(console, "CN002", 18));
                // A monitor that was not addressed must not take the value.
                Assert.NotEqual(33, Value(console, "CN001", 18));

                var text = "Meeting " + Guid.NewGuid().ToString("N");
                console.PostJson("DisplayStatus/SendMessage", Target(console, "LN004", "message", text));
                Assert.True(ConsoleClient.StandInPrinted("message to LN004: " + text));
                // The message text carries a Guid, so a line for another monitor could only come
                // from this send.
                Assert.False(ConsoleClient.StandInPrinted("message to CN001: " + text));
            }
        }

        [Fact]
        public void TheftPinIsStoredAndOnlyTheRightPinDisablesIt()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                console.PostJson("DisplayStatus/EnableTheft", Target(console, "CN001", "pinLow", "1111", "pinHigh", "2222", "minute", "5"));
                Assert.True(ConsoleClient.StandInPrinted("theft EnablePin on CN001: enabled"));
                // A wrong pin pair leaves theft protection enabled; only the stored 1111/2222 pair
                // disables it.
                console.PostJson("DisplayStatus/DisableTheft", Target(console, "CN001", "pinLow", "1", "pinHigh", "2"));
                Assert.True(ConsoleClient.StandInPrinted("theft DisablePin on CN001: enabled"));
                console.PostJson("DisplayStatus/DisableTheft", Target(console, "CN001", "pinLow", "1111", "pinHigh", "2222"));
                Assert.True(ConsoleClient.StandInPrinted("theft DisablePin on CN001: disabled"));
            }
        }

        [Fact]
        public void FirmwareStatusReachesItsFinalState()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                console.PostJson("DisplayStatus/FirmwareUpdate", Target(console, "LN004", "firmwareUrl", "http://127.0.0.1/firmware.bin"));
                var status = "Executing";
                // Polls every 500 ms, up to 20 times (about 10 seconds), and stops as soon as the
                // status is no longer Executing.
                for (var i = 0; i < 20 && status == "Executing"; i++)
                {
                    System.Threading.Thread.Sleep(500);
                    status = (string)console.PostJson("DisplayStatus/Getfirmwarestatus", "serialNumber", "LN004")["status"];
                }

                Assert.Equal("Completed", status);
            }
        }

        [Fact]
        public void TagIsAppliedThenRemoved()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                // The command status of LN004 is expected to list Finance before the tag is
                // applied here.
                Assert.Contains("\"TagName\":\"Finance\"", console.Page("DisplayStatus/GetCommandStatus?serialNumber=LN004"));
                Assert.Equal(true, console.PostJson("Dashboard/ApplyTag", Target(console, "LN004", "tagId", "2", "tagUniqueName", "financeTag2", "tagName", "Finance"))["Item1"]);
                var control = Target(console, "LN004");
                // control[1] is the monitor id, because Target was called with no form fields.
                Assert.Contains("<span class=\"tag\">Finance", console.Page("DisplayStatus/MonitorControl?monitorId=" + control[1] + "&serialNumber=LN004"));
                Assert.Equal(true, console.PostJson("Dashboard/RemoveTag", Target(console, "LN004", "tagId", "2", "tagUniqueName", "financeTag2"))["Item1"]);
                Assert.DoesNotContain("<span class=\"tag\">Finance", console.Page("DisplayStatus/MonitorControl?monitorId=" + control[1] + "&serialNumber=LN004"));
            }
        }

        [Fact]
        public void ScheduleIsSavedShownAndDeleted()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var control = "DisplayStatus/MonitorControl?monitorId=" + Target(console, "CN002")[1] + "&serialNumber=CN002";
                // isEndDateNone true is sent together with an empty endDate, so the schedule has
                // no end.
                var saved = console.PostJson("Dashboard/SaveSchedule", Target(console, "CN002", "repeatDays", "Monday,Friday", "startTime", "07:30", "isEndDateNone", "true", "endDate", "", "powerOff", "PowerOff", "occurs", "Weekly"));
                Assert.Equal(true, saved["Item1"]);
                // The control page is expected to show the schedule as action, occurrence, days
                // joined by a comma and space, then time.
                Assert.Contains("PowerOff Weekly Monday, Friday 07:30", console.Page(control));
                Assert.Equal(true, console.PostJson("Dashboard/DeleteSchedule", Target(console, "CN002"))["Item1"]);
                Assert.DoesNotContain("class=\"schedule\"", console.Page(control));

                // An end date two days in the past is expected to be rejected with Item1 false.
                var past = console.PostJson("Dashboard/SaveSchedule", Target(console, "CN002", "repeatDays", "Monday", "startTime", "07:30", "isEndDateNone", "false", "endDate", DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"), "powerOff", "PowerOn", "occurs", "Once"));
                Assert.Equal(false, past["Item1"]);
            }
        }

        [Fact]
        public void BatchCommandReachesEveryCheckedMonitor()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                var checkedMonitors = console.Monitors().Where(x => x["SerialNumber"] == "CN001" || x["SerialNumber"] == "IX006").ToList();
                // Repeated monitorIDs and serialNumbers pairs in the query select the two checked
                // monitors.
                var panel = console.Page("DisplayStatus/BatchControl?" + string.Join("&", checkedMonitors.Select(x => "monitorIDs=" + x["MonitorId"] + "&serialNumbers=" + x["SerialNumber"])));
                Assert.Contains(": 2 monitor(s) selected", panel);
                // The post names no monitor (id 0, empty serial), only a count of 2, so it relies
                // on the selection made by the BatchControl load above.
                var batch = Brightness("55").Concat(new[] { "monitorId", "0", "serialNumber", "", "monitorCount", "2" }).ToArray();
                Assert.Equal(true, console.PostJson("DisplayStatus/SetScreenAdjust", batch)["result"]);
                Assert.Equal(55, Value(console, "CN001", 16));
                Assert.Equal(55, Value(console, "IX006", 16));
                // A monitor that was not selected must keep its old value.
                Assert.NotEqual(55, Value(console, "CN002", 16));
            }
        }

        [Fact]
        public void OpenPageReceivesTheChangedMonitorsAfterACommand()
        {
            using (var console = ConsoleClient.SignedIn("admin", "Admin@123"))
            {
                console.Page("Dashboard");
                var connection = console.ConnectHub();
                // The poll starts before the command, so the pushed updates are not missed.
                var poll = console.PollHub(connection);
                console.PostJson("DisplayStatus/SetScreenAdjust", Target(console, "CN001", Brightness("61")));

                // Reads until receiveData arrives, and a receiveCount message is expected
                // alongside it.
                var messages = console.ReceiveUntil(connection, poll, "receiveData");
                Assert.Contains("\"method\":\"receiveCount\"", messages);
                Assert.Contains("\"method\":\"receiveData\",\"args\":[[{\"SerialNumber\":\"CN001\"", messages);
                var control = console.Page("DisplayStatus/MonitorControl?monitorId=" + Target(console, "CN001")[1] + "&serialNumber=CN001");
                // After the change, the control page is expected to show feature 98 as
                // NonContinuous.
                Assert.Contains("data-id=\"98\" data-feature-type=\"NonContinuous\"", control);
            }
        }
    }
}
