/*
 * Collects fixed values for the web project in one internal static class: session and form key
 * names, display labels, paging defaults, day names, hour spans and plain numbers. Being const,
 * each value is built into the code that reads it at compile time, so an edit takes effect only
 * after a rebuild.
 */
namespace IXVEVO.Hinch.Server.Web
{
    /// <summary>
    /// Define constant values
    /// </summary>
    internal static class Constants
    {
        #region Definition

        internal const string LogFileName = "HPHinchServerLog.txt";
        /// <summary>
        /// maximum message size to push anything to the UI.
        /// </summary>
        internal const int maxMessageSize = 15000;
        /// <summary>
        /// Key casing is mixed (Theme, Version and DisplayStatus capitalised; user, filter and
        /// initialvalue lower-case), so a case-sensitive lookup must use the constant rather than
        /// retyped text.
        /// </summary>
        internal const string Theme = "Theme";
        internal const string User = "user";
        internal const string Version = "Version";
        internal const string ServerModel = "serverModel";
        internal const string InitialValue = "initialvalue";
        internal const string DisplayStatus = "DisplayStatus";
        internal const string Filter = "filter";
        internal const string FilterName = "filtername";
        internal const string OperatorFilter = "operatorfilter";
        internal const string Finalvalue = "finalvalue";
        internal const string WebModel = "webModel";
        /// <summary>
        /// PageIndex starts at 1, not 0.
        /// </summary>
        internal const int PageSize = 15;
        internal const int PageIndex = 1;
        internal const int ZeroCount = 0;
        internal const int TwoCount = 2;
        internal const string None = "None";
        internal const string AllDisplays = "All Displays";
        internal const string ON = "ON";
        internal const string NotConnected = "Not Connected";
        internal const string IXVEVO = "IXVEVO";
        internal const string Tags = "Tags";
        /// <summary>
        /// The name and value differ here: NonHP holds the text Non IXVEVO, the counterpart of the
        /// IXVEVO label above.
        /// </summary>
        internal const string NonHP = "Non IXVEVO";
        internal const string Status = "Status";
        internal const string Manufacturer = "Manufacturer";
        internal const string ModelNumber = "ModelNumber";
        internal const string SerialNumber = "SerialNumber";
        /// <summary>
        /// BacklightAge holds BackLightAge with a capital L, while BacklightAgeChart holds the
        /// spaced label; they are distinct strings.
        /// </summary>
        internal const string BacklightAge = "BackLightAge";
        internal const string BacklightAgeChart = "Backlight Age";
        internal const string HostIP = "HostIP";
        internal const string HostName = "HostName";
        internal const string HPN = "HPN";
        internal const string HWP = "HWP";
        internal const string Others = "Others";
        internal const string OnBoardModel = "OnboardModel";
        internal const int SharpnessEnum = 143;
        internal const int Zero = 0;
        internal const int One = 1;
        internal const int Two = 2;
        internal const int Three = 3;
        internal const int Four = 4;
        internal const int Five = 5;
        internal const int Six = 6;
        internal const int Seven = 7;
        internal const int TwentyThree = 23;
        internal const int Twelve = 12;
        /// <summary>
        /// The 82x series is split by type: EightTwentyOne and EightTwentyTwo are ints, while
        /// EightTwentyThree through EightTwentyNine are strings.
        /// </summary>
        internal const int EightTwentyOne = 821;
        internal const int EightTwentyTwo = 822;
        internal const string EightTwentyThree = "823";
        internal const string EightTwentyFour = "824";
        internal const string EightTwentyFive = "825";
        internal const string EightTwentySix = "826";
        internal const string EightTwentySeven = "827";
        internal const string EightTwentyEight = "828";
        internal const string EightTwentyNine = "829";
        internal const string ScheduleModel = "schedulemodel";
        /// <summary>
        /// MANUFACTURE in upper case is a different string from Manufacturer above.
        /// </summary>
        internal const string Manufacture = "MANUFACTURE";
        internal const string EqualTo = "=";
        internal const string PowerConsumption = "Power Consumption";
        internal const string PowerOnTime = "Power On Time";
        internal const string YearOfManufacture = "Year of Manufacture";
        internal const string ADModel = "ADModel";
        internal const string Unknown = "Unknown";
        internal const string ModelList = "modellist";
        internal const string FileToSave = "fileToSave";
        internal const string FileName = "hinch_report.csv";
        internal const string UserName = "UserName";
        internal const string CSVExtension = ".csv";
        internal const string CreateNewOption = "createNewOption";
        internal const string TagList = "tagList";
        internal const string HinchUser = "HinchUsers";
        /// <summary>
        /// These match the text DayOfWeek.ToString() returns for each day.
        /// </summary>
        internal const string Sunday = "Sunday";
        internal const string Monday = "Monday";
        internal const string Tuesday = "Tuesday";
        internal const string Wednesday = "Wednesday";
        internal const string Thursday = "Thursday";
        internal const string Friday = "Friday";
        internal const string Saturday = "Saturday";
        /// <summary>
        /// Lower-case false as a string, unlike bool.FalseString, which is False.
        /// </summary>
        internal const string False = "false";
        /// <summary>
        /// Hour spans from 24-hour days: 720 = 30 × 24, 2160 = 90 × 24, 4320 = 180 × 24, 8760 = 365
        /// × 24, so a year here has no leap day.
        /// </summary>
        internal const int OneMonthHours = 720;
        internal const int ThreeMonthHours = 2160;
        internal const int SixMonthHours = 4320;
        internal const int OneYearHours = 8760;
        internal const int SingleMonitor = 1;
        /// <summary>
        /// Each short code is paired with a longer spelling on the next line; they are separate
        /// strings, so a check against one does not match the other.
        /// </summary>
        internal const string DEL = "DEL";
        internal const string DELL = "DELL";
        internal const string LEN = "LEN";
        internal const string LENOVO = "LENOVO";       
        #endregion
    }
}
