/*
 * Checks that the dashboard's chart counts sort a fixed set of monitors into status,
 * backlight-hours, manufacturer and year-of-manufacture buckets, and where an empty monitor lands.
 */
using System;
using System.Collections.Generic;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.Enum;
using IXVEVO.Hinch.Server.Web.Controllers;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class ChartCountsTests
    {
        /// <summary>
        /// YoM is the current year minus yearsOld, as a string, so each monitor's age stays the
        /// same whatever year the test runs.
        /// </summary>
        private static MonitorDto Monitor(DisplayStatus status, int backLightHours, string manufacture, int yearsOld)
        {
            return new MonitorDto
            {
                DisplayStatus = status,
                BackLightHours = backLightHours,
                Manufacture = manufacture,
                YoM = Convert.ToString(DateTime.Now.Year - yearsOld),
            };
        }

        [Fact]
        public void GetChartCountsBucketsMonitorsByStatusHoursManufacturerAndYear()
        {
            // The hours 100, 720, 4000, 8759 and 8760 are expected to fill the five backlight
            // buckets one each, in order, so 720, 8759 and 8760 test the bucket edges.
            var monitors = new List<MonitorDto>
            {
                Monitor(DisplayStatus.On, 100, "IXVEVO", 0),
                Monitor(DisplayStatus.On, 720, "hpn", 3),
                Monitor(DisplayStatus.Disconnected, 4000, "DEL", 5),
                Monitor(DisplayStatus.Lost, 8759, "LEN", 8),
                Monitor(DisplayStatus.Unknown, 8760, "SAM", 12),
            };

            var counts = new DashboardController().GetChartCounts(monitors);

            Assert.Equal(2, counts.DisplayStatus.OnCount);
            // Only the two On monitors count as on; Disconnected, Lost and Unknown are all
            // expected as disconnected, giving 3.
            Assert.Equal(3, counts.DisplayStatus.DisconnectedCount);
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { counts.BackLightHours.OneMonthCount, counts.BackLightHours.ThreeMonthCount, counts.BackLightHours.SixMonthCount, counts.BackLightHours.UpToOneYearCount, counts.BackLightHours.AboveOneYearCount });
            // The first two monitors' makers are both expected under HpMonitorCount, giving 2, and
            // the last one's under Other.
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { counts.Manufacture.HpMonitorCount, counts.Manufacture.DellMonitorCount, counts.Manufacture.LenovoMonitorCount, counts.Manufacture.OtherMonitorCount });
            // Ages 0, 3, 5, 8 and 12 are expected under two, four, six and ten years and Others,
            // so an eight-year-old monitor counts under TenYearCount.
            Assert.Equal(new[] { 1, 1, 1, 0, 1, 1 }, new[] { counts.YearOfManufacture.TwoYearCount, counts.YearOfManufacture.FourYearCount, counts.YearOfManufacture.SixYearCount, counts.YearOfManufacture.EightYearCount, counts.YearOfManufacture.TenYearCount, counts.YearOfManufacture.Others });

            // An onboarded monitor has no year of manufacture: the list gives it year 0, which its drill-down lists under Others.
            Assert.Equal(1, new DashboardController().GetChartCounts(new List<MonitorDto> { new MonitorDto() }).YearOfManufacture.Others);
        }
    }
}
