// Stand-in for the maker's engine library (not to be had): the data objects that cross the socket.
using System;
using System.Collections.Generic;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Enum;

namespace IXVEVO.Displays.CommandEngine.DTO
{
    [Serializable]
    public class MonitorDto
    {
        public long MonitorId { get; set; }
        public string SerialNumber { get; set; }
        public DisplayStatus DisplayStatus { get; set; }
        public string Manufacture { get; set; }
        public ModelDto Model { get; set; } = new ModelDto();
        public string YoM { get; set; }
        public int BackLightHours { get; set; }
        public string PartNumber { get; set; }
        public LocationDto Location { get; set; }
        public HostPcDto HostPc { get; set; } = new HostPcDto();
        public string LastActiveUserName { get; set; }
        public bool IsLegacy { get; set; }
        public List<TagDto> TagDtOs { get; set; } = new List<TagDto>();
        public List<MonitorFeatureDto> MonitorFeatures { get; set; } = new List<MonitorFeatureDto>();
        public List<SubFeatureDto> SubFeatures { get; set; } = new List<SubFeatureDto>();
    }

    [Serializable]
    public class ModelDto
    {
        public string ModelName { get; set; }
    }

    [Serializable]
    public class LocationDto
    {
        public string LocationName { get; set; }
    }

    [Serializable]
    public class HostPcDto
    {
        public string MachineName { get; set; }
        public string HostIp { get; set; }
        /// <summary>Host name of the display-management server that commands this PC.</summary>
        public string ServerName { get; set; }
    }

    [Serializable]
    public class FeatureDto
    {
        public int FeatureEnum { get; set; }
        public string FeatureName { get; set; }
        public FeatureType FeatureType { get; set; }
    }

    [Serializable]
    public class MonitorFeatureDto
    {
        public long MonitorFeatureId { get; set; }
        public FeatureDto Feature { get; set; }
    }

    [Serializable]
    public class SubFeatureDto
    {
        public int SubFeatureEnum { get; set; }
        public string SubFeatureName { get; set; }
        public MonitorFeatureDto MonitorFeature { get; set; }
    }

    [Serializable]
    public class FeatureValueDto
    {
        public long FeatureValueId { get; set; }
        public FeatureDto Feature { get; set; }
        public ushort Value { get; set; }
        public FeatureValueType Type { get; set; }
        public long TypeId { get; set; }
        public bool IsValid { get; set; }
    }

    [Serializable]
    public class TagDto
    {
        public long TagId { get; set; }
        public string TagName { get; set; }
        public string TagUniqueName { get; set; }
    }

    [Serializable]
    public class AdGroupDto
    {
        public long AdGroupId { get; set; }
        public string GroupFriendlyName { get; set; }
    }

    [Serializable]
    public class UserDto
    {
        public string UserName { get; set; }
        public byte[] Salt { get; set; }
        public string PasswordHash { get; set; }
        public bool IsDefaultUser { get; set; }
        public bool IsWebUser { get; set; }
        public bool RequiredPasswordChange { get; set; }
        public string ExportChartFields { get; set; }
        public List<AdGroupDto> AdGroups { get; set; } = new List<AdGroupDto>();

        /// <summary>Gives the user a new salt and the salted hash of the password.</summary>
        public void SetPlainPassword(string password)
        {
            Salt = CipherHandler.NewSalt();
            PasswordHash = new CipherHandler().EncodePasswordWithSalt(password, Salt);
        }
    }

    [Serializable]
    public class UserPreferencesDto
    {
        public UserDto User { get; set; }
        public DashChart DashChart { get; set; }
        public ChartType ChartType { get; set; }
        public int ChartOrderNo { get; set; }
        public int IsVisible { get; set; }
    }

    [Serializable]
    public class ProfileDto
    {
        public long ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string ProfileUniqueName { get; set; }
        public ProfileType ProfileType { get; set; }
        public bool IsValid { get; set; }
    }

    [Serializable]
    public class SchedulerDto
    {
        public string SchedulerUniqueName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndDate { get; set; }
        public bool IsEndDateNone { get; set; }
        public MonitorDto Monitor { get; set; }
        public SubVcpFunction PowerOption { get; set; }
        public OccursType OccursType { get; set; }
        public DaysOfWeek DaysOfWeek { get; set; }
    }

    [Serializable]
    public class OnBoardMonitorDto
    {
        public string SerialNumber { get; set; }
        public string Manufacture { get; set; }
        public string ModelName { get; set; }
        public DisplayStatus DisplayStatus { get; set; }
        public bool IsOnBoarded { get; set; }
    }

    [Serializable]
    public class TransferStatusDto
    {
        public string AckStatus { get; set; }
        public string StatusMessage { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.DTO.Login
{
    [Serializable]
    public class LoginStatusDto
    {
        public bool IsValidCredentials { get; set; }
        public IXVEVO.Displays.CommandEngine.DTO.UserDto User { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.DTO.DashBoardStatus
{
    using IXVEVO.Displays.CommandEngine.DashBoardStatus;

    [Serializable]
    public class DashBoardStatusDto
    {
        public DisplayStatusDto DisplayStatus { get; set; }
        public BackLightHoursDto BackLightHours { get; set; }
        public ManufactureDto Manufacture { get; set; }
        public YearOfManufactureDto YearOfManufacture { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.DashBoardStatus
{
    [Serializable]
    public class DisplayStatusDto
    {
        public int OnCount { get; set; }
        public int DisconnectedCount { get; set; }
    }

    [Serializable]
    public class BackLightHoursDto
    {
        public int OneMonthCount { get; set; }
        public int ThreeMonthCount { get; set; }
        public int SixMonthCount { get; set; }
        public int UpToOneYearCount { get; set; }
        public int AboveOneYearCount { get; set; }
    }

    [Serializable]
    public class ManufactureDto
    {
        public int HpMonitorCount { get; set; }
        public int DellMonitorCount { get; set; }
        public int LenovoMonitorCount { get; set; }
        public int OtherMonitorCount { get; set; }
    }

    [Serializable]
    public class YearOfManufactureDto
    {
        public int TwoYearCount { get; set; }
        public int FourYearCount { get; set; }
        public int SixYearCount { get; set; }
        public int EightYearCount { get; set; }
        public int TenYearCount { get; set; }
        public int Others { get; set; }
    }
}
