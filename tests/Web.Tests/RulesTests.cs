/*
 * Calls the controllers directly, without the console, to pin down the dashboard filter bounds,
 * manufacturer grouping and password rule. Filter runs DisplayStatusController.DashboardFilter
 * over four fixed rows and returns their manufacturer codes in order.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Hinch.Server.Web.Controllers;
using IXVEVO.Hinch.Server.Web.Models;
using Xunit;

namespace IXVEVO.Hinch.Server.Web.Tests
{
    public class RulesTests
    {
        private static List<DisplayModel> Displays()
        {
            // Each tuple holds a code, year, backlight age and power-on time, and every row has
            // status ON.
            return new[] { ("IXVEVO", 2021, 100, 5), ("HWP", 2016, 720, 10), ("DEL", 2015, 9000, 11), ("SAM", 2020, 4320, 20) }
                .Select(x => new DisplayModel { Manufacturer = x.Item1, YearOfManufacture = x.Item2, BackLightAge = x.Item3, PowerOnTime = x.Item4, DisplayStatus = "ON" }).ToList();
        }

        private static IEnumerable<string> Filter(string filter, string filterName, string operatorFilter, int initialValue, int finalValue)
        {
            return new DisplayStatusController().DashboardFilter(Displays(), filter, filterName, operatorFilter, initialValue, finalValue).Select(x => x.Manufacturer);
        }

        [Fact]
        public void DashboardFilterRangesKeepTheirBoundsAsTheChartsSetThem()
        {
            // Range 2020, 2015 keeps 2016 and 2020 but drops 2015 and 2021, so the final value is
            // an exclusive lower bound and the initial value an inclusive upper bound; a final
            // value of 0 removes the lower bound.
            Assert.Equal(new[] { "HWP", "SAM" }, Filter("", "Year of Manufacture", "range", 2020, 2015));
            Assert.Equal(new[] { "HWP", "DEL", "SAM" }, Filter("", "Year of Manufacture", "range", 2020, 0));
            // Range 720, 4320 keeps only 720, so ages run from 720 up to but not including 4320;
            // range 4320, 0 keeps 4320 and 9000.
            Assert.Equal(new[] { "HWP" }, Filter("", "Backlight Age", "range", 720, 4320));
            Assert.Equal(new[] { "DEL", "SAM" }, Filter("", "Backlight Age", "range", 4320, 0));
            // Range 5, 11 keeps 10 and 11 but not 5.
            Assert.Equal(new[] { "HWP", "DEL" }, Filter("", "Power On Time", "range", 5, 11));
            Assert.Empty(Filter("", "Unknown", "range", 0, 0));
        }

        [Fact]
        public void DashboardFilterGroupsManufacturerCodes()
        {
            Assert.Equal(new[] { "IXVEVO", "HWP" }, Filter("IXVEVO", "Manufacturer", "=", 0, 0));
            Assert.Equal(new[] { "SAM" }, Filter("Others", "Manufacturer", "=", 0, 0));
            // The lower-case on is expected to match every ON row.
            Assert.Equal(4, Filter("on", "Status", "=", 0, 0).Count());
        }

        [Fact]
        public void PasswordNeedsEightCharactersAndThreeKindsOfCharacter()
        {
            var dashboard = new DashboardController();
            // Eight characters using lower case, upper case and digits pass; nine characters using
            // only two kinds fail, and so do four characters using all four kinds.
            Assert.True(dashboard.ValidatePasswordComplexity("abcdEF12"));
            Assert.True(dashboard.ValidatePasswordComplexity("abcdef1!"));
            Assert.False(dashboard.ValidatePasswordComplexity("abcdefgh1"));
            Assert.False(dashboard.ValidatePasswordComplexity("aB1!"));
        }
    }
}
