// Stand-in for the maker's engine library (not to be had): the packets that the console and the
// display-management servers exchange, and the header that goes before each of them.
using System;
using System.Collections.Generic;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.DTO.DashBoardStatus;
using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.Enum;

namespace IXVEVO.Displays.CommandEngine.ParserModel
{
    [Serializable]
    public class Command
    {
        public ushort CommandId { get; set; }
        public ushort Value { get; set; }
        public CommandStatus CommandStatus { get; set; }
        public FeatureType FeatureType { get; set; }
    }

    [Serializable]
    public class VcpCommand
    {
        public byte VcpCode { get; set; }
        public ushort Value { get; set; }
        public CommandStatus CommandStatus { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.PacketParser
{
    /// <summary>Fixed-size header: command type, data length, packet id and version, little-endian.</summary>
    public class HeaderPacket
    {
        public const int Size = 12;

        public CommandType CommandType { get; set; }
        public uint DataLength { get; set; }
        public ushort PacketId { get; set; }
        public ushort Version { get; set; }

        public HeaderPacket()
        {
        }

        /// <summary>Reads a header from the first <see cref="Size"/> bytes.</summary>
        public HeaderPacket(byte[] bytes)
        {
            CommandType = (CommandType)BitConverter.ToInt32(bytes, 0);
            DataLength = BitConverter.ToUInt32(bytes, 4);
            PacketId = BitConverter.ToUInt16(bytes, 8);
            Version = BitConverter.ToUInt16(bytes, 10);
        }

        public byte[] GetBytes()
        {
            var bytes = new byte[Size];
            BitConverter.GetBytes((int)CommandType).CopyTo(bytes, 0);
            BitConverter.GetBytes(DataLength).CopyTo(bytes, 4);
            BitConverter.GetBytes(PacketId).CopyTo(bytes, 8);
            BitConverter.GetBytes(Version).CopyTo(bytes, 10);
            return bytes;
        }
    }

    [Serializable]
    public class PacketParserEngine
    {
        public InitializePacket InitializePacket { get; set; }
        public DataRequest DataRequest { get; set; }
        public DataResult DataResult { get; set; }
        public AckResponse AckResponse { get; set; }
        public CommandPacket CommandPacket { get; set; }
        public VcpCommandPacket VcpCommandPacket { get; set; }
        public TheftDeterrent TheftDeterrent { get; set; }
        public MessagePacket MessagePacket { get; set; }
    }

    [Serializable]
    public class InitializePacket
    {
        public string HostName { get; set; }
    }

    [Serializable]
    public class DataRequest
    {
        public DataRequestType RequestType { get; set; }
        public Dictionary<string, string> Criteria { get; set; }
    }

    [Serializable]
    public class DataResult
    {
        public DataRequestType RequestType { get; set; }
        public List<MonitorDto> Monitors { get; set; } = new List<MonitorDto>();
        public List<OnBoardMonitorDto> OnBoardMonitorDtOs { get; set; } = new List<OnBoardMonitorDto>();
        public List<ProfileDto> ProfileDtOs { get; set; } = new List<ProfileDto>();
        public List<FeatureValueDto> FeatureValues { get; set; } = new List<FeatureValueDto>();
        public List<UserDto> Users { get; set; } = new List<UserDto>();
        public List<UserDto> UsersAdGroup { get; set; } = new List<UserDto>();
        public List<UserPreferencesDto> UserPreferencesDtOs { get; set; } = new List<UserPreferencesDto>();
        public List<TagDto> TagDtOs { get; set; } = new List<TagDto>();
        public List<SchedulerDto> SchedulerDtOs { get; set; } = new List<SchedulerDto>();
        public List<TransferStatusDto> TransferStatusDtOs { get; set; } = new List<TransferStatusDto>();
        public DashBoardStatusDto DashBoardStatus { get; set; }
        public LoginStatusDto LoginStatus { get; set; }
    }

    [Serializable]
    public class AckResponse
    {
        public AckType AckType { get; set; }
        public AckStatus AckStatus { get; set; }
    }

    [Serializable]
    public class CommandPacket
    {
        public GetSet GetSet { get; set; }
        public int ModuleId { get; set; }
        public string HostName { get; set; }
        public List<string> MonitorSerialNumbers { get; } = new List<string>();
        public List<Command> Commands { get; } = new List<Command>();

        public void AddMonitor(string serialNumber)
        {
            MonitorSerialNumbers.Add(serialNumber);
        }

        public void AddCommand(Command command)
        {
            Commands.Add(command);
        }
    }

    [Serializable]
    public class VcpCommandPacket
    {
        public GetSet GetSet { get; set; }
        public string HostName { get; set; }
        public List<string> MonitorSerialNumbers { get; } = new List<string>();
        public List<VcpCommand> VcpCommands { get; } = new List<VcpCommand>();
    }

    [Serializable]
    public class TheftDeterrent
    {
        public string HostName { get; set; }
        public List<string> MonitorSerialNumbers { get; } = new List<string>();
        public uint LowPin { get; set; }
        public uint HighPin { get; set; }
        public uint OldLowPin { get; set; }
        public uint OldHighPin { get; set; }
        public int TheftActiveTime { get; set; }
        public TheftDeterrentAction TheftDeterrentAction { get; set; }

        public void AddMonitor(string serialNumber)
        {
            MonitorSerialNumbers.Add(serialNumber);
        }
    }

    [Serializable]
    public class MessagePacket
    {
        public string HostName { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public class FileParser
    {
        public string Url { get; set; }
        public FileContent FileContent { get; set; }
        public List<Host> Hosts { get; } = new List<Host>();
    }

    [Serializable]
    public class Host
    {
        public string HostName { get; set; }
        public List<string> MonitorSerialNumbers { get; } = new List<string>();
    }
}
