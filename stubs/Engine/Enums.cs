// Stand-in for the maker's engine library (not to be had): the enumerations that the console uses.
using System;

namespace IXVEVO.Displays.Enum
{
    public enum DisplayStatus { Unknown, On, Lost, Disconnected, STANDBY, SUSPEND }

    public enum DashChart { DisplayStatus, BacklightAge, Manufacturer, YearOfManufacture }

    public enum ChartType { BarGraph, HorizontalBarGraph }

    public enum FeatureType { Continuous, NonContinuous }

    public enum FeatureValueType { CURRENT, Profile }

    public enum ProfileType { Preferred }

    public enum SubVcpFunction { PowerOn, PowerOff }

    public enum OccursType { Once, Daily, Weekly }

    [Flags]
    public enum DaysOfWeek { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    public enum CommandStatus { PENDING, SUCCESS, FAILED }

    public enum ControlVariable { Brightness = 0x10, Contrast = 0x12, ColorTemperature = 0x14, Volume = 0x62 }

    public enum ColorTemperatureCommands { NativeValue = 2, WarmLight = 3, _4000K = 4, _5000K = 5, _6500K = 6, _7500K = 7, _8200K = 8, _9300K = 9, Custom = 11 }

    /// <summary>Feature ids are compared with int values, so they are int constants.</summary>
    public static class FeatureEnum
    {
        public const int Volume = (int)ControlVariable.Volume;
    }

    public enum DataRequestType
    {
        Monitors, UpdateMonitors, MonitorDetails, DashBoardStatus, FeatureValues, FeatureValueByEnum, LoginData, Users, SaveUsers,
        DeleteUser, UsersAdGroup, UserPreferences, UpdateUserPreferences, ProfilesDto, SaveProfile, DeleteProfile, ApplyProfile,
        AllTags, SaveTags, DeleteTag, ApplyTag, RemoveTag, GetTagsForMonitor, GetSchedulers, SaveSchedulers, DeleteSchedule,
        OnBoardMonitorDTOs, SaveOnBoardMonitors, DeleteOnBoardMonitors, RemoveNotConnectedMonitors, MonitorFileTransferStatus
    }

    public enum CommandType { Initialize, DataRequest, DataResult, AcknowledgeResponse, Command, VcpCommands, TheftDeterrence, Message, FirmwareUpdate }

    public enum AckType
    {
        OnBoardMonitorDTO, DeleteOnBoardMonitorDTO, DeleteNotConnectedMonitors, AppliedProfile, DeleteProfile, Profiles, Tags,
        ApplyTag, RemoveTag, DeleteTag, SaveScheduler, DeleteScheduler, SaveOrUpdateUser, DeleteUser, SaveUserPreferences
    }

    public enum AckStatus { Ok, Failed }

    public enum GetSet { Get, Set }

    public enum TheftDeterrentAction { EnablePin, DisablePin, ChangePin }

    public enum FileContent { FirmwareUpdate }
}
