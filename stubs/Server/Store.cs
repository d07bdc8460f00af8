// Stand-in for a display-management server: the in-memory store, loaded from a data file, and the
// answer to each packet that the console sends, computed from the store and changing it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.DTO.Login;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.Enum;
using Newtonsoft.Json;

namespace DisplayServer
{
    public class Store
    {
        public List<MonitorDto> Monitors { get; set; } = new List<MonitorDto>();
        public List<FeatureValueDto> FeatureValues { get; set; } = new List<FeatureValueDto>();
        public List<UserDto> Users { get; set; } = new List<UserDto>();
        public List<UserPreferencesDto> Preferences { get; set; } = new List<UserPreferencesDto>();
        public List<ProfileDto> Profiles { get; set; } = new List<ProfileDto>();
        public List<TagDto> Tags { get; set; } = new List<TagDto>();
        public List<SchedulerDto> Schedules { get; set; } = new List<SchedulerDto>();
        public Dictionary<string, TheftDeterrent> TheftPins { get; } = new Dictionary<string, TheftDeterrent>();
        public Dictionary<string, DateTime> FirmwareTransfers { get; } = new Dictionary<string, DateTime>();

        private static readonly DisplayStatus[] PowerModes = { DisplayStatus.On, DisplayStatus.STANDBY, DisplayStatus.SUSPEND, DisplayStatus.Disconnected, DisplayStatus.Disconnected };

        private string hostName;

        public static Store Load(string path, string hostName)
        {
            var store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));
            store.hostName = hostName;
            foreach (var monitor in store.Monitors)
            {
                foreach (var subFeature in monitor.SubFeatures)
                {
                    subFeature.MonitorFeature = monitor.MonitorFeatures.First(x => x.MonitorFeatureId == subFeature.MonitorFeature.MonitorFeatureId);
                }
            }

            Console.WriteLine("Loaded " + store.Monitors.Count + " monitors, " + store.Users.Count + " users from " + path);
            return store;
        }

        /// <summary>Answers one packet: the replies to send back, each with its command type.</summary>
        public IEnumerable<KeyValuePair<CommandType, PacketParserEngine>> Handle(CommandType commandType, object received)
        {
            var packet = received as PacketParserEngine;
            Console.WriteLine("Received " + commandType + " " + (packet?.DataRequest?.RequestType.ToString() ?? packet?.DataResult?.RequestType.ToString() ?? ""));
            var changed = new List<MonitorDto>();
            var replies = new List<KeyValuePair<CommandType, PacketParserEngine>>();
            switch (commandType)
            {
                case CommandType.DataRequest:
                    var answer = Answer(packet.DataRequest.RequestType, packet.DataRequest.Criteria ?? new Dictionary<string, string>());
                    replies.Add(Reply(answer.AckResponse == null ? CommandType.DataResult : CommandType.AcknowledgeResponse, answer));
                    break;
                case CommandType.DataResult:
                    var ack = Save(packet.DataResult, changed);
                    Console.WriteLine("  " + ack.AckResponse.AckType + " " + ack.AckResponse.AckStatus);
                    replies.Add(Reply(CommandType.AcknowledgeResponse, ack));
                    break;
                case CommandType.FirmwareUpdate:
                    foreach (var host in ((FileParser)received).Hosts)
                    {
                        foreach (var serialNumber in host.MonitorSerialNumbers)
                        {
                            FirmwareTransfers[serialNumber] = DateTime.Now;
                            Console.WriteLine("  firmware " + ((FileParser)received).Url + " to " + serialNumber);
                        }
                    }

                    break;
                default:
                    foreach (var command in (List<PacketParserEngine>)received)
                    {
                        Carry(command, changed);
                    }

                    break;
            }

            if (changed.Any())
            {
                // The update goes before the acknowledgement, so the console's list holds the change
                // by the time its request is answered.
                var update = new DataResult { RequestType = DataRequestType.UpdateMonitors, Monitors = changed.Distinct().ToList() };
                replies.Insert(0, Reply(CommandType.DataResult, new PacketParserEngine { DataResult = update }));
            }

            return replies;
        }

        private PacketParserEngine Answer(DataRequestType requestType, Dictionary<string, string> criteria)
        {
            var result = new DataResult { RequestType = requestType };
            criteria.TryGetValue("UserName", out var userName);
            criteria.TryGetValue("SerialNumber", out var serialNumber);
            var serialNumbers = (serialNumber ?? "").Split(',');
            switch (requestType)
            {
                case DataRequestType.Monitors:
                    result.Monitors = Monitors;
                    break;
                case DataRequestType.UsersAdGroup:
                    result.UsersAdGroup = Users;
                    break;
                case DataRequestType.Users:
                    result.Users = Users.Where(x => userName == null || x.UserName == userName).ToList();
                    break;
                case DataRequestType.UserPreferences:
                    result.UserPreferencesDtOs = Preferences.Where(x => x.User.UserName == userName).ToList();
                    break;
                case DataRequestType.LoginData:
                    var user = Users.FirstOrDefault(x => x.UserName == userName);
                    var valid = user != null && user.PasswordHash == criteria["Password"];
                    result.LoginStatus = new LoginStatusDto { IsValidCredentials = valid, User = valid ? user : null };
                    break;
                case DataRequestType.FeatureValues:
                case DataRequestType.FeatureValueByEnum:
                    result.FeatureValues = FeatureValues.Where(x => x.IsValid && (int)x.Type == Convert.ToInt32(criteria["Type"]) && x.TypeId == Convert.ToInt64(criteria["TypeId"])
                        && (!criteria.ContainsKey("FeatureEnum") || x.Feature.FeatureEnum == Convert.ToInt32(criteria["FeatureEnum"]))).ToList();
                    break;
                case DataRequestType.ProfilesDto:
                    result.ProfileDtOs = Profiles;
                    break;
                case DataRequestType.AllTags:
                    result.TagDtOs = Tags;
                    break;
                case DataRequestType.GetTagsForMonitor:
                    result.TagDtOs = Monitors.Where(x => serialNumbers.Contains(x.SerialNumber)).SelectMany(x => x.TagDtOs)
                        .GroupBy(x => x.TagUniqueName).Select(x => x.First()).ToList();
                    break;
                case DataRequestType.GetSchedulers:
                    result.SchedulerDtOs = Schedules.Where(x => x.Monitor.MonitorId == Convert.ToInt64(criteria["MonitorId"])).ToList();
                    break;
                case DataRequestType.MonitorFileTransferStatus:
                    if (FirmwareTransfers.TryGetValue(serialNumber, out var started))
                    {
                        var done = DateTime.Now - started > TimeSpan.FromSeconds(3);
                        result.TransferStatusDtOs.Add(new TransferStatusDto { AckStatus = done ? "Completed" : "Executing", StatusMessage = done ? "Firmware updated" : "Transferring" });
                    }

                    break;
                case DataRequestType.DeleteSchedule:
                    return Ack(AckType.DeleteScheduler, Schedules.RemoveAll(x => x.SchedulerUniqueName == criteria["SchedulerUniqueName"]) > 0);
                case DataRequestType.DeleteProfile:
                    var profile = Profiles.FirstOrDefault(x => x.ProfileUniqueName == criteria["ProfileUniqueName"]);
                    FeatureValues.RemoveAll(x => profile != null && x.Type == FeatureValueType.Profile && x.TypeId == profile.ProfileId);
                    return Ack(AckType.DeleteProfile, Profiles.Remove(profile));
                case DataRequestType.DeleteTag:
                    var tagNames = criteria["TagUniqueName"].Split('~');
                    Monitors.ForEach(x => x.TagDtOs.RemoveAll(tag => tagNames.Contains(tag.TagUniqueName)));
                    return Ack(AckType.DeleteTag, Tags.RemoveAll(x => tagNames.Contains(x.TagUniqueName)) > 0);
                case DataRequestType.DeleteUser:
                    return Ack(AckType.DeleteUser, Users.RemoveAll(x => x.UserName == userName) > 0);
                case DataRequestType.DeleteOnBoardMonitors:
                    return Ack(AckType.DeleteOnBoardMonitorDTO, Monitors.RemoveAll(x => x.DisplayStatus == DisplayStatus.Unknown && serialNumbers.Contains(x.SerialNumber)) > 0);
                case DataRequestType.RemoveNotConnectedMonitors:
                    return Ack(AckType.DeleteNotConnectedMonitors, Monitors.RemoveAll(x => x.DisplayStatus != DisplayStatus.On && serialNumbers.Contains(x.SerialNumber)) > 0);
            }

            return new PacketParserEngine { DataResult = result };
        }

        private PacketParserEngine Save(DataResult saved, List<MonitorDto> changed)
        {
            var monitors = Monitors.Where(x => saved.Monitors.Any(y => y.SerialNumber == x.SerialNumber)).ToList();
            switch (saved.RequestType)
            {
                case DataRequestType.SaveOnBoardMonitors:
                    foreach (var onBoard in saved.OnBoardMonitorDtOs.Where(x => Monitors.All(y => y.SerialNumber != x.SerialNumber)))
                    {
                        var monitor = new MonitorDto
                        {
                            MonitorId = Monitors.Select(x => x.MonitorId).DefaultIfEmpty().Max() + 1,
                            SerialNumber = onBoard.SerialNumber,
                            Manufacture = onBoard.Manufacture,
                            Model = new ModelDto { ModelName = onBoard.ModelName },
                            DisplayStatus = DisplayStatus.Unknown,
                            HostPc = new HostPcDto { MachineName = "", HostIp = "", ServerName = hostName },
                            LastActiveUserName = "",
                        };
                        Monitors.Add(monitor);
                        changed.Add(monitor);
                    }

                    return Ack(AckType.OnBoardMonitorDTO, true);
                case DataRequestType.ApplyProfile:
                    var profileValues = FeatureValues.Where(x => x.Type == FeatureValueType.Profile && x.TypeId == saved.ProfileDtOs.First().ProfileId && x.IsValid).ToList();
                    foreach (var monitor in monitors)
                    {
                        profileValues.ForEach(x => SetValue(monitor, x.Feature.FeatureEnum, x.Value));
                    }

                    changed.AddRange(monitors);
                    return Ack(AckType.AppliedProfile, profileValues.Any() && monitors.Any());
                case DataRequestType.SaveProfile:
                    var profile = saved.ProfileDtOs.First();
                    if (profile.ProfileId == -1)
                    {
                        profile.ProfileId = Profiles.Select(x => x.ProfileId).DefaultIfEmpty().Max() + 1;
                    }

                    Profiles.RemoveAll(x => x.ProfileId == profile.ProfileId);
                    Profiles.Add(profile);
                    FeatureValues.RemoveAll(x => x.Type == FeatureValueType.Profile && x.TypeId == profile.ProfileId);
                    foreach (var value in saved.FeatureValues)
                    {
                        value.TypeId = profile.ProfileId;
                        value.FeatureValueId = NextFeatureValueId();
                        FeatureValues.Add(value);
                    }

                    return Ack(AckType.Profiles, true);
                case DataRequestType.SaveTags:
                    foreach (var tag in saved.TagDtOs)
                    {
                        var existing = Tags.FirstOrDefault(x => x.TagId == tag.TagId && x.TagUniqueName == tag.TagUniqueName);
                        if (existing != null)
                        {
                            existing.TagName = tag.TagName;
                            Monitors.SelectMany(x => x.TagDtOs).Where(x => x.TagUniqueName == tag.TagUniqueName).ToList().ForEach(x => x.TagName = tag.TagName);
                        }
                        else
                        {
                            tag.TagId = Tags.Select(x => x.TagId).DefaultIfEmpty().Max() + 1;
                            Tags.Add(tag);
                        }
                    }

                    return Ack(AckType.Tags, true);
                case DataRequestType.ApplyTag:
                case DataRequestType.RemoveTag:
                    foreach (var monitor in monitors)
                    {
                        monitor.TagDtOs.RemoveAll(x => saved.TagDtOs.Any(y => y.TagUniqueName == x.TagUniqueName));
                        if (saved.RequestType == DataRequestType.ApplyTag)
                        {
                            monitor.TagDtOs.AddRange(Tags.Where(x => saved.TagDtOs.Any(y => y.TagUniqueName == x.TagUniqueName)));
                        }
                    }

                    return Ack(saved.RequestType == DataRequestType.ApplyTag ? AckType.ApplyTag : AckType.RemoveTag, monitors.Any());
                case DataRequestType.SaveSchedulers:
                    foreach (var schedule in saved.SchedulerDtOs)
                    {
                        Schedules.RemoveAll(x => x.SchedulerUniqueName == schedule.SchedulerUniqueName);
                        Schedules.Add(schedule);
                    }

                    return Ack(AckType.SaveScheduler, true);
                case DataRequestType.SaveUsers:
                    foreach (var user in saved.Users)
                    {
                        Users.RemoveAll(x => x.UserName == user.UserName);
                        Users.Add(user);
                    }

                    return Ack(AckType.SaveOrUpdateUser, true);
                case DataRequestType.UpdateUserPreferences:
                    foreach (var preference in saved.UserPreferencesDtOs)
                    {
                        Preferences.RemoveAll(x => x.User.UserName == preference.User.UserName && x.DashChart == preference.DashChart);
                        Preferences.Add(preference);
                    }

                    return Ack(AckType.SaveUserPreferences, true);
                default:
                    return Ack(AckType.SaveOrUpdateUser, false);
            }
        }

        /// <summary>Carries out a command packet on the addressed monitors of the store.</summary>
        private void Carry(PacketParserEngine command, List<MonitorDto> changed)
        {
            if (command.CommandPacket != null)
            {
                foreach (var monitor in Addressed(command.CommandPacket.MonitorSerialNumbers))
                {
                    command.CommandPacket.Commands.ForEach(x => SetValue(monitor, x.CommandId, x.Value));
                    changed.Add(monitor);
                }
            }
            else if (command.VcpCommandPacket != null)
            {
                foreach (var monitor in Addressed(command.VcpCommandPacket.MonitorSerialNumbers))
                {
                    command.VcpCommandPacket.VcpCommands.ForEach(x => SetValue(monitor, x.VcpCode, x.Value));
                    changed.Add(monitor);
                }
            }
            else if (command.TheftDeterrent != null)
            {
                var theft = command.TheftDeterrent;
                foreach (var monitor in Addressed(theft.MonitorSerialNumbers))
                {
                    TheftPins.TryGetValue(monitor.SerialNumber, out var pins);
                    var pinsMatch = pins != null && pins.LowPin == (theft.TheftDeterrentAction == TheftDeterrentAction.ChangePin ? theft.OldLowPin : theft.LowPin)
                        && pins.HighPin == (theft.TheftDeterrentAction == TheftDeterrentAction.ChangePin ? theft.OldHighPin : theft.HighPin);
                    if (theft.TheftDeterrentAction == TheftDeterrentAction.EnablePin || pinsMatch)
                    {
                        if (theft.TheftDeterrentAction == TheftDeterrentAction.DisablePin)
                        {
                            TheftPins.Remove(monitor.SerialNumber);
                        }
                        else
                        {
                            TheftPins[monitor.SerialNumber] = theft;
                        }
                    }

                    Console.WriteLine("  theft " + theft.TheftDeterrentAction + " on " + monitor.SerialNumber + ": " + (TheftPins.ContainsKey(monitor.SerialNumber) ? "enabled" : "disabled"));
                }
            }
            else if (command.MessagePacket != null)
            {
                foreach (var monitor in Monitors.Where(x => x.HostPc.MachineName == command.MessagePacket.HostName))
                {
                    Console.WriteLine("  message to " + monitor.SerialNumber + ": " + command.MessagePacket.Message);
                }
            }
        }

        private IEnumerable<MonitorDto> Addressed(List<string> serialNumbers)
        {
            return Monitors.Where(x => serialNumbers.Contains(x.SerialNumber)).ToList();
        }

        private void SetValue(MonitorDto monitor, int featureEnum, ushort value)
        {
            var current = FeatureValues.FirstOrDefault(x => x.Type == FeatureValueType.CURRENT && x.TypeId == monitor.MonitorId && x.Feature.FeatureEnum == featureEnum);
            if (current == null)
            {
                current = new FeatureValueDto
                {
                    FeatureValueId = NextFeatureValueId(),
                    Type = FeatureValueType.CURRENT,
                    TypeId = monitor.MonitorId,
                    IsValid = true,
                    Feature = monitor.MonitorFeatures.Select(x => x.Feature).FirstOrDefault(x => x.FeatureEnum == featureEnum) ?? new FeatureDto { FeatureEnum = featureEnum },
                };
                FeatureValues.Add(current);
            }

            current.Value = value;
            // VCP code D6 is the power mode, 1 to 5, which a monitor takes on as its status.
            if (featureEnum == 0xD6 && value >= 1 && value <= 5)
            {
                monitor.DisplayStatus = PowerModes[value - 1];
            }

            Console.WriteLine("  " + monitor.SerialNumber + ": feature " + featureEnum + " = " + value);
        }

        private long NextFeatureValueId()
        {
            return FeatureValues.Select(x => x.FeatureValueId).DefaultIfEmpty().Max() + 1;
        }

        private static PacketParserEngine Ack(AckType ackType, bool ok)
        {
            return new PacketParserEngine { AckResponse = new AckResponse { AckType = ackType, AckStatus = ok ? AckStatus.Ok : AckStatus.Failed } };
        }

        private static KeyValuePair<CommandType, PacketParserEngine> Reply(CommandType commandType, PacketParserEngine packet)
        {
            return new KeyValuePair<CommandType, PacketParserEngine>(commandType, packet);
        }
    }
}
