/*
 * Relays requests from the web side to connected servers over WebSockets and turns their replies
 * into results. Each call builds a PacketParserEngine payload, serializes it, puts a HeaderPacket
 * carrying its command type and byte length in front, and sends the frame to the sockets in the
 * server map. Query and save/delete calls then block on one of three shared AutoResetEvents. They
 * wake when ProcessReceivedData, running on the receive side, stores the decoded reply in the
 * static dataResult or ackResponse field and signals the matching event. SendLock keeps one
 * send-and-wait round in flight at a time, so those single shared reply slots are read by the
 * caller that just asked. Command-style calls (commands, VCP codes, theft pins, firmware,
 * messages) group the target monitors by server and machine and send without waiting, while
 * ServerMapUpdate and RemoveServer swap in a whole new map under serverMapLock.
 */
namespace IXVEVO.Hinch.Server.Web
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.Tracing;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Threading;
    using Displays.CommandEngine.DTO.Login;
    using IXVEVO.Displays.CommandEngine.DTO;
    using IXVEVO.Displays.CommandEngine.PacketParser;
    using IXVEVO.Displays.CommandEngine.Util;
    using IXVEVO.Displays.Enum;
    using IXVEVO.Hinch.Server.Web.Controllers;
    using Displays.CommandEngine.Communication;
    using Displays.Crypto;
    using Displays.Log;
    using Displays.CommandEngine.DTO.DashBoardStatus;
    using Displays.CommandEngine.ParserModel;
    /// <summary>
    /// All state is static, so every instance and every thread shares one server map, one pair of
    /// reply slots and the same wait handles. The instance methods behave the same whichever object
    /// they are called on.
    /// </summary>
    public class ServerHandler
    {
        /// <summary>
        /// Last data reply stored by ProcessReceivedData. Query methods read it right after their
        /// wait handle is signaled, while still holding SendLock, and most first compare its
        /// RequestType with the one they asked for.
        /// </summary>
        private static DataResult dataResult;

        /// <summary>
        /// Last acknowledgement stored by ProcessReceivedData when an AcknowledgeResponse header
        /// arrives. The save, apply and delete methods read its AckType and AckStatus after
        /// autoResetack fires.
        /// </summary>
        private static AckResponse ackResponse;
        /// <summary>
        /// Taken once from UnityConfig.LoggerInstance when the type is first used, and shared by
        /// every call, including the receive path.
        /// </summary>
        private static ILogger logger = UnityConfig.LoggerInstance;
        /// <summary>
        /// Held from an event Reset through the WaitOne that follows the send, so only one request
        /// of this class awaits a reply at a time and two callers never wait on the same shared
        /// slot at once. Because the wait happens inside the lock, one slow server can keep every
        /// other caller blocked for up to the configured timeout per server.
        /// </summary>
        private static object SendLock = new object();
        /// <summary>
        /// Maps a host name to its socket. ServerMapUpdate and RemoveServer never change this
        /// dictionary in place: they build a new one and swap the reference, so a foreach already
        /// walking the old instance keeps a stable view.
        /// </summary>
        private static Dictionary<string, WebSocket> serverMap = new Dictionary<string, WebSocket>();
        /// <summary>
        /// ProcessReceivedData signals this for the data-reply request types in its long condition,
        /// and most query methods wait on it. Because it is an AutoResetEvent, one successful
        /// WaitOne consumes the signal.
        /// </summary>
        private static AutoResetEvent autoReset = new AutoResetEvent(false);
        /// <summary>
        /// Signaled only for a Monitors reply that arrives while isGetAllCalled is true.
        /// GetAllMonitors is the only method that waits on it.
        /// </summary>
        private static AutoResetEvent monitorPartialAutoReset = new AutoResetEvent(false);
        /// <summary>
        /// Signaled for every AcknowledgeResponse header, whatever its AckType. The save, apply and
        /// delete methods wait on it and then filter by AckType themselves.
        /// </summary>
        private static AutoResetEvent autoResetack = new AutoResetEvent(false);

        /// <summary>
        /// Routes incoming Monitors replies. When true, the next such reply goes to the waiting
        /// GetAllMonitors call; when false, the reply is passed to DashboardController as a live
        /// update. GetAllMonitors raises it for each server, and ProcessReceivedData lowers it
        /// after delivering one reply.
        /// </summary>
        private static bool isGetAllCalled = false;
        /// <summary>
        /// Pairs each write to dataResult or ackResponse with its Set call in ProcessReceivedData,
        /// so two frames being processed at once cannot interleave their store-and-signal steps.
        /// </summary>
        private static object receiveLock = new object();
        /// <summary>
        /// Makes ServerMapUpdate and RemoveServer take turns, so neither builds its new map from a
        /// copy the other is about to replace and then loses that change.
        /// </summary>
        private static object serverMapLock = new object();

        /// <summary>
        /// Returns the live dictionary reference, not a copy. A caller enumerating it keeps seeing
        /// the instance that was current at that moment, even if the field is swapped afterwards.
        /// </summary>
        public static Dictionary<string, WebSocket> GetServerMap()
        {
            return serverMap;
        }

        /// <summary>
        /// Replaces the map reference without taking serverMapLock. ServerMapUpdate and
        /// RemoveServer call it only from inside that lock.
        /// </summary>
        public static void SetServerMap(Dictionary<string, WebSocket> value)
        {
            serverMap = value;
        }

        /// <summary>
        /// Asks every open server for its monitors and joins their lists in server order. Unlike
        /// the other queries, it waits on monitorPartialAutoReset and does not compare RequestType,
        /// because only a Monitors reply that arrives with isGetAllCalled set can signal that
        /// handle. A server that times out adds nothing. Any exception other than
        /// ObjectDisposedException is logged, and the monitors gathered so far are still returned.
        /// </summary>
        public static List<MonitorDto> GetAllMonitors()
        {
            // Declared outside the try, so a failure part way through still returns what earlier
            // servers sent.
            List<MonitorDto> lstMonitors = new List<MonitorDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllMonitors - start");

                PacketParserEngine packet = new PacketParserEngine();

                packet.DataRequest = new DataRequest();
                // The request carries only the Monitors request type, with no Criteria dictionary.
                packet.DataRequest.RequestType = DataRequestType.Monitors;

                List<byte> fullPacketData = new List<byte>();
                // Serialization comes first because the header needs the payload length.
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                // DataLength counts only the payload bytes. For example, a 300-byte serialized
                // packet gives 300, while the frame sent is the header bytes plus those 300.
                header.DataLength = (uint)packetBytes.Length;
                // Every frame this class sends carries the same PacketId of 123. Replies are
                // matched by RequestType or AckType, and this id is never compared.
                header.PacketId = 123;
                header.Version = 1;

                // The header bytes go first and the payload follows; every send in this class uses
                // this framing.
                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors - server count:" + serverMap.Count);

                // Enumerates the map instance current at this point. If ServerMapUpdate or
                // RemoveServer swaps the map during the loop, the enumeration is not disturbed.
                foreach (var server in GetServerMap())
                {
                    // Raised before each server's send because ProcessReceivedData lowers it after
                    // delivering a single Monitors reply. Without raising it again, the second
                    // server's reply would go to the dashboard instead of this call.
                    isGetAllCalled = true;
                    WebSocket webSocket;
                    // Looks the socket up in the current map, which may already be a newer
                    // instance than the one being enumerated. A server removed in the meantime
                    // yields null and is skipped by the check below.
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        // Sockets that are closed, closing or aborted are skipped without a log,
                        // and their entries stay in the map.
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                // Clears a signal left by a reply that came after an earlier wait
                                // had timed out, so WaitOne returns true only for a reply that
                                // arrives after this send.
                                monitorPartialAutoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Waits up to AppSettings AutoRestTimeOut milliseconds. A missing
                                // key converts to 0, which makes this an immediate check, and -1
                                // waits without limit. A non-numeric value throws FormatException,
                                // which the outer catch takes, ending the whole loop.
                                if (monitorPartialAutoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllMonitors AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors Received Monitor count:" + dataResult.Monitors.Count);
                                    // Copied while SendLock is still held, before any other caller
                                    // can start a round of its own.
                                    lstMonitors.AddRange(dataResult.Monitors);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllMonitors AutoReset Time out! ");
                                }
                            }
                        }


                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllMonitors -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // Drops the disposed socket from the map so later calls stop trying it.
                        // The loop then continues with the next server, because the enumeration
                        // runs over the old map instance.
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop, but the list still holds the monitors from
                // servers that already answered.
                logger.LogException(ex);
            }

            return lstMonitors;
        }

        /// <summary>
        /// A static query for on-board monitors that appends into the caller's lists instead of new
        /// ones. Each answering server adds its OnBoardMonitorDtOs to listMonitor and its Monitors
        /// to listMonitorDto, and the same listMonitor reference is returned. Entries already
        /// present are kept, so a caller that wants only fresh data must pass empty lists.
        /// </summary>
        public static List<OnBoardMonitorDto> GetAllOnboardMonitors(ref List<OnBoardMonitorDto> listMonitor, ref List<MonitorDto> listMonitorDto)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllOnboardMonitors - start");

                PacketParserEngine packet = new PacketParserEngine();

                packet.DataRequest = new DataRequest();
                // OnBoardMonitorDTOs is one of the types ProcessReceivedData routes to autoReset,
                // so this round waits on that handle, not on monitorPartialAutoReset.
                packet.DataRequest.RequestType = DataRequestType.OnBoardMonitorDTOs;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Two things must hold: the wait must succeed, and the stored
                                // reply must be an OnBoardMonitorDTOs result. The && keeps
                                // dataResult from being read after a timeout. A signal carrying
                                // another request type's result falls to the else branch, and this
                                // server adds nothing.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllMonitors AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllMonitors Received Monitor count:" + dataResult.Monitors.Count);
                                    // Both lists are filled from one reply, so their entries
                                    // arrive from the same server in the same round.
                                    listMonitor.AddRange(dataResult.OnBoardMonitorDtOs);
                                    listMonitorDto.AddRange(dataResult.Monitors);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllMonitors AutoReset Time out! ");
                                }
                            }
                        }


                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllMonitors -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // A disposed socket is removed from the map, and the caller's lists keep
                        // whatever earlier servers appended.
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // Returns listMonitor itself. After a failure it holds everything appended before the
            // exception.
            return listMonitor;
        }

        /// <summary>
        /// Pushes the on-board monitor list to the servers as a DataResult of type
        /// SaveOnBoardMonitors. It returns true as soon as one server acknowledges with an
        /// OnBoardMonitorDTO ack of status Ok. Servers after that first success never receive the
        /// data. The result is false if no server succeeds, or if anything other than
        /// ObjectDisposedException is thrown.
        /// </summary>
        public bool SaveOnboardMonitors(List<OnBoardMonitorDto> OnBoardMonitorDTOs)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveOnboardMonitors - start");
                // This Count runs before anything is sent, so a null list throws inside the try
                // and the method returns false without contacting a server.
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOnboardMonitors - Tag count:" + OnBoardMonitorDTOs.Count);

                PacketParserEngine packet = new PacketParserEngine();
                // Saves travel as a DataResult rather than a DataRequest, and the header below
                // matches this with CommandType.DataResult.
                packet.DataResult = new DataResult();
                packet.DataResult.OnBoardMonitorDtOs = OnBoardMonitorDTOs;
                packet.DataResult.RequestType = DataRequestType.SaveOnBoardMonitors;


                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOnboardMonitors - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOnboardMonitors - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                // The reply to a save is an acknowledgement, so this round uses
                                // autoResetack. ProcessReceivedData sets that handle for every
                                // AcknowledgeResponse header.
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveOnboardMonitors - AutoReset set ");
                                    // An ack of another type, or of this type with a status other
                                    // than Ok, is passed over without a log, and the loop moves to
                                    // the next server.
                                    if (ackResponse.AckType == AckType.OnBoardMonitorDTO && ackResponse.AckStatus == AckStatus.Ok)
                                    {
                                        // Returning inside the lock statement still releases
                                        // SendLock, and the remaining servers are not asked.
                                        return true;
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveOnboardMonitors - AutoReset Time out! ");
                                }
                            }
                        }


                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveOnboardMonitors -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // Reached when no server acknowledged in time with the right type and status, when the
            // map is empty, or after a logged exception.
            return false;
        }

        /// <summary>
        /// Asks the servers to delete the on-board monitor whose serial number is sent as the
        /// single criterion SerialNumber. It returns true on the first DeleteOnBoardMonitorDTO ack
        /// with status Ok.
        /// </summary>
        public bool DeleteOnBoardMonitors(string SerialNumber)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteOnBoardMonitors - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteOnBoardMonitors - tag serialnumber:" + SerialNumber);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // Criteria is a fresh dictionary, so this Add cannot hit a duplicate key. A null
                // SerialNumber is accepted as a value.
                packet.DataRequest.Criteria.Add("SerialNumber", SerialNumber);
                packet.DataRequest.RequestType = DataRequestType.DeleteOnBoardMonitors;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteOnBoardMonitors - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteOnBoardMonitors - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);

                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    // A matching ack type with a failing status is logged and the
                                    // next server is tried. An unrelated ack type, such as a late
                                    // one from an earlier round, is skipped without a log.
                                    if (ackResponse.AckType == AckType.DeleteOnBoardMonitorDTO)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteOnBoardMonitors -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteOnBoardMonitors AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteOnBoardMonitors -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs the same round as DeleteOnBoardMonitors but with request type
        /// RemoveNotConnectedMonitors. It counts as a success only on a DeleteNotConnectedMonitors
        /// ack with status Ok.
        /// </summary>
        public bool DeleteNotConnectedMonitors(string SerialNumber)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteNotConnectedMonitors - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteNotConnectedMonitors - tag serialnumber:" + SerialNumber);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("SerialNumber", SerialNumber);
                // The criterion key is SerialNumber here too; only the request type tells this
                // request apart from DeleteOnBoardMonitors.
                packet.DataRequest.RequestType = DataRequestType.RemoveNotConnectedMonitors;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteNotConnectedMonitors - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteNotConnectedMonitors - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);

                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    // If a DeleteOnBoardMonitorDTO ack from another round arrives
                                    // here, it does not count, because the type must be
                                    // DeleteNotConnectedMonitors.
                                    if (ackResponse.AckType == AckType.DeleteNotConnectedMonitors)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteNotConnectedMonitors -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteNotConnectedMonitors AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteNotConnectedMonitors -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Collects the ProfileDtOs of every server that answers in time into one list. Profiles
        /// from different servers are concatenated as they are, with no check for duplicates.
        /// </summary>
        public List<ProfileDto> GetAllProfiles()
        {
            List<ProfileDto> profiles = new List<ProfileDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllProfiles - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                // The request has no criteria, so each server is asked for all of its profiles.
                packet.DataRequest.RequestType = DataRequestType.ProfilesDto;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllProfiles - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllProfiles - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Only a ProfilesDto result counts. A timeout and a reply of
                                // another request type both reach the else branch.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllProfiles AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllProfiles Received profiles count:" + dataResult.ProfileDtOs.Count);
                                    // The count logged just above reads the same list, so a null
                                    // ProfileDtOs would throw there, and the outer catch would end
                                    // the loop.
                                    profiles.AddRange(dataResult.ProfileDtOs);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllProfiles AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllProfiles -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // This is empty when no server is open or none answered in time.
            return profiles;
        }

        /// <summary>
        /// Requests the UsersAdGroup data from every open server and joins each server's
        /// UsersAdGroup list into one result.
        /// </summary>
        public List<UserDto> GetADGroup()
        {
            List<UserDto> users = new List<UserDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetADGroup - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                // The request sends no criteria; no user or group name is passed to the server.
                packet.DataRequest.RequestType = DataRequestType.UsersAdGroup;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetADGroup - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetADGroup - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetADGroup AutoReset set ");
                                    // Appended before the count is logged, so an entry is kept
                                    // even if the log line fails.
                                    users.AddRange(dataResult.UsersAdGroup);

                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetADGroup - Received AD Group Count:" + dataResult.UsersAdGroup.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetADGroup AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetADGroup -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return users;
        }

        /// <summary>
        /// Gets one DashBoardStatusDto per server that answers in time. It uses Add rather than
        /// AddRange, so the result has one entry per responding server. For example, three open
        /// servers with one timing out give two entries. The entries are not summed here.
        /// </summary>
        public List<DashBoardStatusDto> GetAllCounts()
        {
            List<DashBoardStatusDto> dashboardStatus = new List<DashBoardStatusDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllCounts - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                // DashBoardStatus is among the types ProcessReceivedData routes to autoReset, so
                // the reply arrives in dataResult.
                packet.DataRequest.RequestType = DataRequestType.DashBoardStatus;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllCounts - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllCounts - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllCounts AutoReset set ");
                                    // The object stored in dataResult is added as it is, without a
                                    // null check, so a reply lacking a status adds a null entry.
                                    dashboardStatus.Add(dataResult.DashBoardStatus);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllCounts AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllCounts -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return dashboardStatus;
        }

        /// <summary>
        /// Fetches the feature values for one monitor. The request type is FeatureValues, with the
        /// Type criterion taken from featureType and TypeId from monitorId. For example,
        /// featureType with underlying value 2 and monitorId 42 send Type "2" and TypeId "42".
        /// </summary>
        public List<FeatureValueDto> GetMonitorFeatureValue(long monitorId, FeatureValueType featureType)
        {
            List<FeatureValueDto> featuresValues = new List<FeatureValueDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetMonitorFeatureValue - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.FeatureValues;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // The enum is cast to int before conversion, so the value sent is the number, not
                // the member name, because Criteria holds only strings.
                packet.DataRequest.Criteria.Add("Type", Convert.ToString((int)featureType));
                packet.DataRequest.Criteria.Add("TypeId", Convert.ToString(monitorId));
                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetMonitorFeatureValue - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetMonitorFeatureValue - server count:" + serverMap.Count);
                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetMonitorFeatureValue - AutoReset set ");
                                    // Values from all answering servers are joined, so one monitor
                                    // id known to two servers yields both servers' values.
                                    featuresValues.AddRange(dataResult.FeatureValues);
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetMonitorFeatureValue - Received Feature Value count:" + dataResult.FeatureValues.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetMonitorFeatureValue - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetMonitorFeatureValue -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return featuresValues;
        }

        /// <summary>
        /// Works like GetMonitorFeatureValue but narrows the request with a third criterion,
        /// FeatureEnum, and uses request type FeatureValueByEnum. The answer is still read from the
        /// reply's FeatureValues list.
        /// </summary>
        public List<FeatureValueDto> GetFeatureValueByEnum(long monitorId, FeatureValueType featureType, int FeatureEnum )
        {
            List<FeatureValueDto> featuresValues = new List<FeatureValueDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetFeatureValueByEnum - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.FeatureValueByEnum;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("Type", Convert.ToString((int)featureType));
                packet.DataRequest.Criteria.Add("TypeId", Convert.ToString(monitorId));
                // FeatureEnum is sent as its decimal string. For example, 5 becomes "5", and a
                // negative value keeps its minus sign.
                packet.DataRequest.Criteria.Add("FeatureEnum", Convert.ToString(FeatureEnum));
                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFeatureValueByEnum - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFeatureValueByEnum - server count:" + serverMap.Count);
                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // The check compares against FeatureValueByEnum, so a
                                // FeatureValues reply meant for the broader query does not count
                                // here.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetFeatureValueByEnum - AutoReset set ");
                                    featuresValues.AddRange(dataResult.FeatureValues);
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFeatureValueByEnum - Received Feature Value count:" + dataResult.FeatureValues.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetFeatureValueByEnum - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetFeatureValueByEnum -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return featuresValues;
        }

        /// <summary>
        /// Sends the same packet shape and criteria keys as GetMonitorFeatureValue. Only the value
        /// placed in TypeId differs, which here is the profile id.
        /// </summary>
        public List<FeatureValueDto> GetProfileFeatureValue(long profileId, FeatureValueType featureType)
        {
            List<FeatureValueDto> featuresValues = new List<FeatureValueDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetProfileFeatureValue - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.FeatureValues;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("Type", Convert.ToString((int)featureType));
                // The same key, TypeId, carries the profile id. A caller must pass the featureType
                // that fits a profile rather than a monitor.
                packet.DataRequest.Criteria.Add("TypeId", Convert.ToString(profileId));
                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetProfileFeatureValue - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetProfileFeatureValue - server count:" + serverMap.Count);
                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Because request type FeatureValues is shared with
                                // GetMonitorFeatureValue, the RequestType check cannot tell a
                                // reply to that call from a reply to this one.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetProfileFeatureValue AutoReset set ");
                                    featuresValues.AddRange(dataResult.FeatureValues);
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetProfileFeatureValue -Received Profile feature Values count:" + dataResult.FeatureValues.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetProfileFeatureValue AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetProfileFeatureValue -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return featuresValues;
        }

        /// <summary>
        /// Looks up the preferences of one user, named in the UserName criterion, and joins the
        /// UserPreferencesDtOs from every answering server.
        /// </summary>
        public List<UserPreferencesDto> GetUserPreferences(string username)
        {
            List<UserPreferencesDto> userPreferencesDtOs = new List<UserPreferencesDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetUserPreferences - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.UserPreferences;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // The name is passed as given, with no trimming or case change.
                packet.DataRequest.Criteria.Add("UserName", username);


                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetUserPreferences - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetUserPreferences - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetUserPreferences - AutoReset set ");
                                    // The list is appended before its count is logged, so an entry
                                    // is kept even if the log line fails.
                                    userPreferencesDtOs.AddRange(dataResult.UserPreferencesDtOs);
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetUserPreferences - Received user preference count:" + dataResult.UserPreferencesDtOs.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetUserPreferences - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetUserPreferences -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return userPreferencesDtOs;
        }

        /// <summary>
        /// Sends the user name and a salted encoding of the password, and returns one
        /// LoginStatusDto for each server that answered in time. The caller decides from the
        /// IsValidCredentials of those entries. An empty list means no server answered, not that
        /// the credentials were rejected.
        /// </summary>
        public List<LoginStatusDto> GetLogin(string username, string password, byte[] salt)
        {
            List<LoginStatusDto> loginStatuses = new List<LoginStatusDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetLogin - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.LoginData;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("UserName", username);
                // The encoding runs here, before serialization, so the packet carries the encoded
                // string under Password and the plain password is not placed in it.
                packet.DataRequest.Criteria.Add("Password", new CipherHandler().EncodePasswordWithSalt(password, salt));


                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetLogin - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetLogin - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetLogin AutoReset set ");
                                    // Each responding server adds its own status, so two servers
                                    // can give two different verdicts for the same user.
                                    loginStatuses.Add(dataResult.LoginStatus);

                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetLogin - Validation status:" + dataResult.LoginStatus.IsValidCredentials);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetLogin AutoReset Time out! ");
                                }
                            }
                        }
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }

                // This end log sits after the loop, so unlike the other queries it is written once
                // per call rather than once per server.
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetLogin -end");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // Servers that timed out add no entry, so the length of the list counts only the
            // servers that answered.
            return loginStatuses;
        }

        /// <summary>
        /// Registers or refreshes a server connection under the HostName from its InitializePacket.
        /// A new host is added, and a known host has its socket replaced. The copied dictionary
        /// uses the default ordinal comparer, so names that differ only in case become separate
        /// entries. A null HostName throws from ContainsKey, and this method does not catch it.
        /// </summary>
        public void ServerMapUpdate(PacketParserEngine packet, WebSocket webSocket)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::ServerMapUpdate - start");
            lock (serverMapLock)
            {
                // The map is changed in a copy that then takes its place, so that a request going
                // through the servers of the old map is not disturbed.
                var map = new Dictionary<string, WebSocket>(serverMap);
                // The lookup runs on the copy, which holds the same entries as the current map
                // because serverMapLock is held.
                if (!map.ContainsKey(packet.InitializePacket.HostName))
                {
                    map.Add(packet.InitializePacket.HostName, webSocket);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::ServerMapUpdate - New server connection server map dictionary updated");
                }
                else
                {
                    // The previous socket for this host is only dropped from the map here; it is
                    // not closed.
                    map[packet.InitializePacket.HostName] = webSocket;
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::ServerMapUpdate - Connection exist web-socket object updated");
                }

                // Swapped in while serverMapLock is still held, so RemoveServer cannot build its
                // map from the version this one replaces.
                SetServerMap(map);
            }

            logger.WriteLog(EventLevel.Verbose, "ServerHandler::ServerMapUpdate - end");
        }

        /// <summary>
        /// Drops the server whose connection is disposed or has ended, in a new map as ServerMapUpdate does.
        /// </summary>
        public static void RemoveServer(WebSocket webSocket)
        {
            lock (serverMapLock)
            {
                // Keeps every entry whose socket is not this exact instance, compared by
                // reference. If nothing matches, a new map with the same entries is still swapped
                // in. A null argument removes entries whose value is null.
                SetServerMap(serverMap.Where(x => x.Value != webSocket).ToDictionary(x => x.Key, x => x.Value));
            }
        }

        /// <summary>
        /// Fire-and-forget. It groups the target monitors by server and then by host machine, and
        /// builds one CommandPacket per machine that carries that machine's serial numbers and the
        /// full command list. Each server then gets a single frame holding all its packets. No
        /// reply is awaited, and nothing reports whether the commands were applied.
        /// </summary>
        public void SendCommands(List<MonitorDto> monitorList, List<Command> commands)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -start");
            // These counts run before the loop, so a null monitorList or commands list throws from
            // this method before any server is contacted.
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - server count:" + serverMap.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Monitors:" + monitorList.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Commands:" + commands.Count);

            // Every server in the map is visited. A disposed socket shows up as
            // ObjectDisposedException, either from the state read or from the send, and that
            // server is dropped.
            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    // Only monitors whose HostPc.ServerName equals this map key go to this server.
                    // The comparison is the exact, case-sensitive string ==.
                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    // For example, monitors A and B on machine M1 and C on M2, all under server
                    // S1, form two groups: M1 with A and B, and M2 with C. That puts two packets
                    // in S1's frame.
                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            packet.CommandPacket = new CommandPacket();
                            // Set marks this as a write to the monitors, not a read.
                            packet.CommandPacket.GetSet = GetSet.Set;
                            packet.CommandPacket.ModuleId = 121;
                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - monitor iteration  " + monitorDto.HostPc.MachineName);
                                // Every monitor in a group has the same MachineName, so assigning
                                // it on each pass leaves the group's key in HostName.
                                packet.CommandPacket.HostName = monitorDto.HostPc.MachineName;
                                packet.CommandPacket.AddMonitor(monitorDto.SerialNumber);
                            }

                            // Every machine packet gets the whole command list. For example, 3
                            // commands sent to 2 machines put 6 command entries in the frame.
                            foreach (var command in commands)
                            {
                                packet.CommandPacket.AddCommand(command);
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - commands iteration  " + command.CommandId);
                            }

                            packetList.Add(packet);
                            logger.WriteLog(EventLevel.Informational,
                                "ServerHandler::SendVCPCommands - packet  " + packet.CommandPacket.ModuleId +
                                " added to packet list");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Building errors are logged and rethrown. Only ObjectDisposedException is
                        // caught further out, so they leave the method, and servers later in the
                        // map get nothing.
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    // The whole List<PacketParserEngine> is serialized as one payload. A server
                    // with no matching monitors still receives a frame, holding an empty list.
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    // Command tells the receiver that the payload is a list of command packets
                    // rather than a single PacketParserEngine.
                    header.CommandType = CommandType.Command;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - packet list data byte created ");
                    // Here SendLock only keeps this send from running during another caller's
                    // send-and-wait round; nothing waits after it.
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -end");
                }
                catch (ObjectDisposedException ex)
                {
                    // The server is dropped, and the loop goes on to the next map entry.
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends a ChangePin theft-deterrent action to every machine that hosts the listed
        /// monitors. Each packet carries the current pin pair, the new pin pair and the active time
        /// in minutes. No reply is awaited. As in SendCommands, each server gets one frame holding
        /// a list of per-machine packets.
        /// </summary>
        public void ChangeTheftPin(List<MonitorDto> monitorList, int pinLow, int pinHigh, int newpinLow, int newpinHigh, int minute)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - server count:" + serverMap.Count);
            // A null monitorList throws here, before any server is contacted.
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Monitors:" + monitorList.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            // Each machine group gets a fresh TheftDeterrent, so serial numbers
                            // never carry over between machines.
                            packet.TheftDeterrent = new TheftDeterrent();

                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - monitor iteration  " + monitorDto.HostPc.MachineName);
                                packet.TheftDeterrent.HostName = monitorDto.HostPc.MachineName;
                                // Every serial number in the group is added, so one packet covers
                                // all of that machine's listed monitors.
                                packet.TheftDeterrent.AddMonitor(monitorDto.SerialNumber);
                            }



                            // Convert.ToUInt32 throws OverflowException for a negative value. The
                            // catch below logs it and rethrows, so the method ends before this
                            // server's frame is sent.
                            packet.TheftDeterrent.LowPin = Convert.ToUInt32(newpinLow);
                            packet.TheftDeterrent.HighPin = Convert.ToUInt32(newpinHigh);
                            // The current pins go into OldLowPin and OldHighPin and the
                            // replacements into LowPin and HighPin. EnableTheftPin and
                            // DisableTheftPin fill only LowPin and HighPin.
                            packet.TheftDeterrent.OldLowPin = Convert.ToUInt32(pinLow);
                            packet.TheftDeterrent.OldHighPin = Convert.ToUInt32(pinHigh);
                            // The minutes value is passed as given, with no conversion or range
                            // check.
                            packet.TheftDeterrent.TheftActiveTime = minute;
                            packet.TheftDeterrent.TheftDeterrentAction = TheftDeterrentAction.ChangePin;

                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - change pin");

                            packetList.Add(packet);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    // One payload per server holds the packets for all of that server's machines.
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    // All three pin methods use TheftDeterrence; the TheftDeterrentAction inside
                    // each packet tells them apart.
                    header.CommandType = CommandType.TheftDeterrence;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - packet list data byte created ");
                    lock (SendLock)
                    {
                        // The frame is sent without a state check, and nothing waits for an
                        // answer.
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends a DisablePin theft-deterrent action carrying only the current pin pair.
        /// TheftActiveTime and the old-pin fields are not set here.
        /// </summary>
        public void DisableTheftPin(List<MonitorDto> monitorList, int pinLow, int pinHigh)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - server count:" + serverMap.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Monitors:" + monitorList.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    // Groups the monitors by MachineName, so each machine gets exactly one packet
                    // however many listed monitors it hosts.
                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            packet.TheftDeterrent = new TheftDeterrent();

                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - monitor iteration  " + monitorDto.HostPc.MachineName);
                                packet.TheftDeterrent.HostName = monitorDto.HostPc.MachineName;
                                packet.TheftDeterrent.AddMonitor(monitorDto.SerialNumber);
                            }

                            // A negative pin makes Convert.ToUInt32 throw OverflowException, which
                            // is rethrown below and ends the method.
                            packet.TheftDeterrent.LowPin = Convert.ToUInt32(pinLow);
                            packet.TheftDeterrent.HighPin = Convert.ToUInt32(pinHigh);
                            // The action value alone marks this packet as a disable request,
                            // because the header type is the same as for enabling or changing.
                            packet.TheftDeterrent.TheftDeterrentAction = TheftDeterrentAction.DisablePin;

                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - change pin");

                            packetList.Add(packet);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    header.CommandType = CommandType.TheftDeterrence;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - packet list data byte created ");
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends an EnablePin theft-deterrent action with the pin pair and the number of minutes it
        /// stays active, without waiting for a reply.
        /// </summary>
        public void EnableTheftPin(List<MonitorDto> monitorList, int pinLow, int pinHigh, int minute)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - server count:" + serverMap.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Monitors:" + monitorList.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    // The same server-then-machine grouping as the other command sends, so each
                    // machine gets one packet per call.
                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            packet.TheftDeterrent = new TheftDeterrent();

                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - monitor iteration  " + monitorDto.HostPc.MachineName);
                                packet.TheftDeterrent.HostName = monitorDto.HostPc.MachineName;
                                packet.TheftDeterrent.AddMonitor(monitorDto.SerialNumber);
                            }

                            // A negative pin makes Convert.ToUInt32 throw OverflowException, which
                            // is rethrown below and ends the method.
                            packet.TheftDeterrent.LowPin = Convert.ToUInt32(pinLow);
                            packet.TheftDeterrent.HighPin = Convert.ToUInt32(pinHigh);
                            // Unlike DisableTheftPin, this sets TheftActiveTime from the caller's
                            // minutes value, with no check.
                            packet.TheftDeterrent.TheftActiveTime = minute;
                            packet.TheftDeterrent.TheftDeterrentAction = TheftDeterrentAction.EnablePin;

                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - change pin");

                            packetList.Add(packet);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    header.CommandType = CommandType.TheftDeterrence;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - packet list data byte created ");
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPCommands -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends raw VCP commands. It builds one VcpCommandPacket per machine with that machine's
        /// serial numbers and every VcpCommand, and sends each server one frame with
        /// CommandType.VcpCommands. No reply is awaited.
        /// </summary>
        public void SendVCPCommands(List<MonitorDto> monitorList, List<VcpCommand> vCPCommands)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPHexCommands -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - server count:" + serverMap.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - Number of Monitors:" + monitorList.Count);
            // Both Counts run before the loop, so a null argument throws before any server is
            // contacted.
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - Number of Commands:" + vCPCommands.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            packet.VcpCommandPacket = new VcpCommandPacket();
                            // Set marks these VCP codes as values to write.
                            packet.VcpCommandPacket.GetSet = GetSet.Set;
                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - monitor iteration  " + monitorDto.HostPc.MachineName);
                                packet.VcpCommandPacket.HostName = monitorDto.HostPc.MachineName;
                                // Serial numbers go straight into the packet's
                                // MonitorSerialNumbers list, while CommandPacket in SendCommands
                                // takes them through AddMonitor.
                                packet.VcpCommandPacket.MonitorSerialNumbers.Add(monitorDto.SerialNumber);
                            }

                            foreach (var command in vCPCommands)
                            {
                                // The same VcpCommand objects are added to every machine's packet,
                                // so all machines receive an identical command list.
                                packet.VcpCommandPacket.VcpCommands.Add(command);
                                logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - commands iteration  " + command.VcpCode);
                            }

                            packetList.Add(packet);
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - packet added to packet list");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    // VcpCommands in the header tells the receiver that this payload holds
                    // VcpCommandPacket entries rather than CommandPacket ones.
                    header.CommandType = CommandType.VcpCommands;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPHexCommands - packet list data byte created ");
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendVCPHexCommands -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends a firmware-update URL. It builds one FileParser per server, not per machine, with
        /// the URL and content type set once and one Host entry per machine listing its serial
        /// numbers. No reply is awaited.
        /// </summary>
        public void SendFirmwareUrl(List<MonitorDto> monitorList, string firmwareUrl)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendFirmwareUrl -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendFirmwareUrl - server count:" + serverMap.Count);
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendFirmwareUrl - Number of Monitors:" + monitorList.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendFirmwareUrl - Server iteration  " + server.Key);
                    // A fresh FileParser is made for each server, so the Hosts of one server never
                    // carry over to the next.
                    var firmwarePacket = new FileParser();
                    firmwarePacket.Url = firmwareUrl;
                    // FirmwareUpdate marks the file content. The header below carries a matching
                    // FirmwareUpdate command type.
                    firmwarePacket.FileContent = FileContent.FirmwareUpdate;
                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);
                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendFirmwareUrl - hostGroup iteration  " + hostGroup);
                            var host = new Host();
                            //Add all hosts in hostsGroup to th packet
                            foreach (var monitorDto in hostGroup)
                            {
                                // All monitors in the group share a MachineName, so HostName ends
                                // up as the group's key.
                                host.HostName = monitorDto.HostPc.MachineName;
                                host.MonitorSerialNumbers.Add(monitorDto.SerialNumber);
                            }

                            // One Host per machine. For example, monitors on machines M1 and M2 of
                            // the same server produce two Host entries in a single FileParser.
                            firmwarePacket.Hosts.Add(host);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    // A single FileParser is serialized here, not a list. Command sends such as
                    // SendCommands serialize a List<PacketParserEngine> instead.
                    byte[] packetBytes = Utilities.SerializeToStream(firmwarePacket).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    header.CommandType = CommandType.FirmwareUpdate;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendFirmwareUrl - packet list data byte created ");
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendFirmwareUrl -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends the monitors and profiles together as a DataResult of type ApplyProfile. It
        /// returns true on the first AppliedProfile ack with status Ok, and false otherwise.
        /// </summary>
        public bool ApplyProfile(List<MonitorDto> monitorList, List<ProfileDto> profiles)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::ApplyProfile - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyProfile - Profile count:" + profiles.Count);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyProfile - Monitor count:" + monitorList.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                // The whole monitor list goes to every server, with no split by ServerName as the
                // command sends do.
                packet.DataResult.Monitors = monitorList;
                packet.DataResult.ProfileDtOs = profiles;
                packet.DataResult.RequestType = DataRequestType.ApplyProfile;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyProfile - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyProfile - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::ApplyProfile - AutoReset set ");
                                    // Only an AppliedProfile ack counts. A failing status is
                                    // logged at Informational level, and the next server is tried.
                                    if (ackResponse.AckType == AckType.AppliedProfile)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyProfile - Status" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::ApplyProfile AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::ApplyProfile -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Asks the servers to delete the profile named in the ProfileUniqueName criterion. It
        /// returns true on the first DeleteProfile ack with status Ok.
        /// </summary>
        public bool DeleteProfile(string ProfileUniqueName)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteProfile - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteProfile - Profile Unique name: " + ProfileUniqueName);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // The profile is identified by its unique name only, with no id.
                packet.DataRequest.Criteria.Add("ProfileUniqueName", ProfileUniqueName);
                packet.DataRequest.RequestType = DataRequestType.DeleteProfile;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteProfile - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteProfile - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteProfile - AutoReset set ");
                                    // An ack of another type, such as a late one from an earlier
                                    // round, is ignored, and the loop moves on.
                                    if (ackResponse.AckType == AckType.DeleteProfile)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteProfile - Status" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteProfile AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteProfile -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Saves the profiles together with their feature values in one DataResult of type
        /// SaveProfile. It returns true on the first Profiles ack with status Ok.
        /// </summary>
        public bool SaveProfile(List<ProfileDto> profileList, List<FeatureValueDto> featureList)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveProfile - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveProfile - Profile count:" + profileList.Count);
                // Both counts run first, so a null list makes the method return false before
                // anything is sent.
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveProfile - Feature count:" + featureList.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.FeatureValues = featureList;
                // Profiles and feature values travel in one packet, so a server receives both or
                // neither.
                packet.DataResult.ProfileDtOs = profileList;
                packet.DataResult.RequestType = DataRequestType.SaveProfile;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveProfile - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveProfile - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveProfile - AutoReset set ");
                                    // The expected ack type is Profiles, not SaveProfile; any
                                    // other type is passed over.
                                    if (ackResponse.AckType == AckType.Profiles)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveProfile - Status: " + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveProfile - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveProfile -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Saves the given tags as a DataResult of type SaveTags. It returns true on the first Tags
        /// ack with status Ok.
        /// </summary>
        public bool SaveTag(List<TagDto> tagDTOs)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveTag - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveTag - Tag count:" + tagDTOs.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.TagDtOs = tagDTOs;
                packet.DataResult.RequestType = DataRequestType.SaveTags;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveTag - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveTag - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveTag - AutoReset set ");
                                    // The type and status are tested together, so a Tags ack with
                                    // a failing status is skipped without any log, unlike the
                                    // delete methods.
                                    if (ackResponse.AckType == AckType.Tags && ackResponse.AckStatus == AckStatus.Ok)
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveTag - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveTag -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Requests all tags from every open server and joins their TagDtOs lists into one result.
        /// Tags present on several servers appear once for each server.
        /// </summary>
        public List<TagDto> GetAllTags()
        {
            List<TagDto> tags = new List<TagDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllTags - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                // AllTags carries no criteria.
                packet.DataRequest.RequestType = DataRequestType.AllTags;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllTags - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllTags - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Only an AllTags result counts. A GetTagsForMonitor reply also
                                // fills TagDtOs but has a different RequestType, so it is
                                // rejected.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllTags - AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllTags - Tags Received:" + dataResult.TagDtOs.Count);

                                    tags.AddRange(dataResult.TagDtOs);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllTags - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllTags -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return tags;
        }

        /// <summary>
        /// Sends the monitors and the tags to remove from them as a DataResult of type RemoveTag.
        /// It returns true on the first RemoveTag ack with status Ok.
        /// </summary>
        public bool RemoveTag(List<MonitorDto> monitorList, List<TagDto> tagDTO)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::RemoveTag - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::RemoveTag - Tag count:" + tagDTO.Count);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::RemoveTag - Monitor count:" + monitorList.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.Monitors = monitorList;
                // Monitors and tags travel together, so the same tag list applies to every listed
                // monitor.
                packet.DataResult.TagDtOs = tagDTO;
                packet.DataResult.RequestType = DataRequestType.RemoveTag;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::RemoveTag - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::RemoveTag - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::RemoveTag - AutoReset set ");
                                    // A RemoveTag ack with a failing status is logged, and the
                                    // next server is asked.
                                    if (ackResponse.AckType == AckType.RemoveTag)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::RemoveTag -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::RemoveTag - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::RemoveTag - end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Sends monitors and tags as a DataResult of type ApplyTag. It returns true on the first
        /// ApplyTag ack with status Ok.
        /// </summary>
        public bool ApplyTag(List<MonitorDto> monitorList, List<TagDto> tagDTOs)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::ApplyTag - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyTag - Tag count:" + tagDTOs.Count);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyTag - Monitor count:" + monitorList.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.Monitors = monitorList;
                packet.DataResult.TagDtOs = tagDTOs;
                packet.DataResult.RequestType = DataRequestType.ApplyTag;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyTag - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::ApplyTag - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::ApplyTag AutoReset set ");
                                    // The whole ack is logged at Verbose level before its type is
                                    // checked, so even unrelated acks show up here.
                                    logger.WriteLog(EventLevel.Verbose, ackResponse.ToString());
                                    // A failing status for a matching ack type produces no log
                                    // here, unlike RemoveTag.
                                    if (ackResponse.AckType == AckType.ApplyTag)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::ApplyTag AutoReset Time out! ");
                                }
                            }
                        }


                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::ApplyTag -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Asks the servers to delete the tag named in the TagUniqueName criterion. It returns true
        /// on the first DeleteTag ack with status Ok.
        /// </summary>
        public bool DeleteTag(string tagUniqueName)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteTag - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteTag - tag uniquename:" + tagUniqueName);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // The unique name is the only key sent; a null name is accepted as a value.
                packet.DataRequest.Criteria.Add("TagUniqueName", tagUniqueName);
                packet.DataRequest.RequestType = DataRequestType.DeleteTag;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteTag - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteTag - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    // This checks DeleteTag, so a RemoveTag ack from an earlier
                                    // round does not count as a success.
                                    if (ackResponse.AckType == AckType.DeleteTag)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteTag -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteTag AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteTag -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Gets the tags assigned to one monitor, named by the SerialNumber criterion, using
        /// request type GetTagsForMonitor. It joins the TagDtOs from every server that answers.
        /// </summary>
        public List<TagDto> GetAssignedTags(string SerialNumber)
        {
            List<TagDto> tags = new List<TagDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAssignedTags - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAssignedTags - tag serialnumber:" + SerialNumber);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("SerialNumber", SerialNumber);
                // GetTagsForMonitor is among the types ProcessReceivedData routes to autoReset.
                packet.DataRequest.RequestType = DataRequestType.GetTagsForMonitor;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAssignedTags - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAssignedTags - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAssignedTags - AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::v - Tags Received:" + dataResult.TagDtOs.Count);
                                    // Several servers can report tags for the same serial number,
                                    // and all of them are kept.
                                    tags.AddRange(dataResult.TagDtOs);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAssignedTags - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAssignedTags -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return tags;
        }

        /// <summary>
        /// Requests the file-transfer status for one monitor. It sends the SerialNumber criterion
        /// and a TransferType criterion fixed at "2", and joins the TransferStatusDtOs from each
        /// answering server.
        /// </summary>
        public List<TransferStatusDto> GetFirmwareStatus(string SerialNumber)
        {
            List<TransferStatusDto> firmwareStatuses = new List<TransferStatusDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetFirmwareStatus - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFirmwareStatus - tag serialnumber:" + SerialNumber);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("SerialNumber", SerialNumber);
                // The same TransferType value is sent on every call; the caller cannot choose it.
                packet.DataRequest.Criteria.Add("TransferType", Convert.ToString(2));
                packet.DataRequest.RequestType = DataRequestType.MonitorFileTransferStatus;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFirmwareStatus - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFirmwareStatus - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetFirmwareStatus - AutoReset set ");
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetFirmwareStatus Received:" + dataResult.TransferStatusDtOs.Count);
                                    // Every answering server adds its entries, so a monitor known
                                    // to two servers can yield two status lists.
                                    firmwareStatuses.AddRange(dataResult.TransferStatusDtOs);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetFirmwareStatus - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetFirmwareStatus -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return firmwareStatuses;
        }

        /// <summary>
        /// Saves the given schedules as a DataResult of type SaveSchedulers. It returns true on the
        /// first SaveScheduler ack with status Ok.
        /// </summary>
        public bool SaveSchedule(List<SchedulerDto> schedulerDTO)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveSchedule - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveSchedule - Scheduler count:" + schedulerDTO.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.SchedulerDtOs = schedulerDTO;
                packet.DataResult.RequestType = DataRequestType.SaveSchedulers;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveSchedule - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveSchedule - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveSchedule AutoReset set ");
                                    // Type and status are checked together. A SaveScheduler ack
                                    // with a failing status is skipped without a log, and the next
                                    // server is tried.
                                    if (ackResponse.AckType == AckType.SaveScheduler && ackResponse.AckStatus == AckStatus.Ok)
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveSchedule AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveSchedule -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Asks the servers to delete the schedule named in the SchedulerUniqueName criterion. It
        /// returns true on the first DeleteScheduler ack with status Ok.
        /// </summary>
        public bool DeleteSchedule(string scheduleUniqueName)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteSchedule - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteSchedule - Scheduler Uniquename: " + scheduleUniqueName);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // The key is SchedulerUniqueName, and the value is the caller's string as given.
                packet.DataRequest.Criteria.Add("SchedulerUniqueName", scheduleUniqueName);
                packet.DataRequest.RequestType = DataRequestType.DeleteSchedule;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteSchedule - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteSchedule - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    // A DeleteScheduler ack with a failing status is logged, and
                                    // the next server is asked.
                                    if (ackResponse.AckType == AckType.DeleteScheduler)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteSchedule -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteSchedule AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteSchedule -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Sends the user list as a DataResult of type SaveUsers. It returns true on the first
        /// SaveOrUpdateUser ack with status Ok.
        /// </summary>
        public bool SaveOrUpdateUser(List<UserDto> userDTOs)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveOrUpdateUser - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOrUpdateUser - user count:" + userDTOs.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                // The whole list goes to every open server until one succeeds.
                packet.DataResult.Users = userDTOs;
                packet.DataResult.RequestType = DataRequestType.SaveUsers;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOrUpdateUser - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::SaveOrUpdateUser - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveOrUpdateUser AutoReset set ");
                                    // Only a SaveOrUpdateUser ack counts. A failing status is
                                    // logged, and the loop moves on.
                                    if (ackResponse.AckType == AckType.SaveOrUpdateUser)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveOrUpdateUser -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::SaveOrUpdateUser AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::SaveOrUpdateUser -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Requests the Users data with no criteria and joins the Users list of every server that
        /// answers.
        /// </summary>
        public List<UserDto> GetAllUsers()
        {
            List<UserDto> users = new List<UserDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllUsers - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.Users;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllUsers AutoReset set ");
                                    // Users from different servers are concatenated, so the same
                                    // account can appear more than once.
                                    users.AddRange(dataResult.Users);

                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - Received User count:" + dataResult.Users.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllUsers AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllUsers -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return users;
        }

        /// <summary>
        /// Uses the same Users request type as GetAllUsers and adds a UserName criterion. Each
        /// server's Users list is joined into the result.
        /// </summary>
        public List<UserDto> GetUserByUserName(string userName)
        {
            List<UserDto> users = new List<UserDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllUsers - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("UserName", userName);
                // Because GetAllUsers also uses request type Users, the RequestType check below
                // cannot tell a reply to that call from a reply to this one.
                packet.DataRequest.RequestType = DataRequestType.Users;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllUsers AutoReset set ");
                                    // Every user the servers return is kept; this code does not
                                    // check that the names match userName.
                                    users.AddRange(dataResult.Users);
                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetAllUsers - Received User count:" + dataResult.Users.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetAllUsers AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetAllUsers -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return users;
        }

        /// <summary>
        /// Asks the servers to delete the user named in the UserName criterion. It returns true on
        /// the first DeleteUser ack with status Ok.
        /// </summary>
        public bool DeleteUser(string userName)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteUser - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteUser - Username: " + userName);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                packet.DataRequest.Criteria.Add("UserName", userName);
                // DeleteUser uses the same UserName criterion key as the user lookups, so the
                // request type alone marks this as a delete.
                packet.DataRequest.RequestType = DataRequestType.DeleteUser;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteUser - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::DeleteUser - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    // A DeleteUser ack with a failing status is logged, and the
                                    // next server is tried.
                                    if (ackResponse.AckType == AckType.DeleteUser)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteUser -status:" + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::DeleteUser AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::DeleteUser -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Sends a text message to every machine that hosts one of the listed monitors. It builds
        /// one MessagePacket per machine, with no serial numbers, and sends each server a single
        /// frame without waiting for a reply.
        /// </summary>
        public void SendMessage(List<MonitorDto> monitorList, string Message)
        {
            logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendMessage -start");
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - server count:" + serverMap.Count);
            // A null monitorList throws here, before any server is contacted.
            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Number of Monitors:" + monitorList.Count);

            foreach (var server in GetServerMap())
            {
                WebSocket webSocket;
                GetServerMap().TryGetValue(server.Key, out webSocket);
                try
                {
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendVCPCommands - Server iteration  " + server.Key);
                    var packetList = new List<PacketParserEngine>();

                    var hosts = monitorList?.Where(r => r.HostPc.ServerName == server.Key);

                    // Grouping by machine means a machine hosting three of the listed monitors
                    // still receives the message once.
                    var hostGroups = hosts.GroupBy(host => host.HostPc.MachineName).Select(newGroup => newGroup);
                    try
                    {
                        foreach (var hostGroup in hostGroups)
                        {
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendMessage - hostGroup iteration  " + hostGroup);
                            PacketParserEngine packet = new PacketParserEngine();

                            packet.MessagePacket = new MessagePacket();
                            // The same text goes to every machine, unchanged.
                            packet.MessagePacket.Message = Message;
                            // GroupBy never yields an empty group, so FirstOrDefault always finds
                            // a monitor here, and its machine name is the group's key.
                            packet.MessagePacket.HostName = hostGroup.FirstOrDefault().HostPc.MachineName;
                            packetList.Add(packet);
                            logger.WriteLog(EventLevel.Informational, "ServerHandler::SendMessage - packet added to packet list");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        throw;
                    }

                    List<byte> fullPacketData = new List<byte>();
                    // The packet list is serialized whole. A server with no matching monitors gets
                    // a frame with an empty list.
                    byte[] packetBytes = Utilities.SerializeToStream(packetList).ToArray();


                    HeaderPacket header = new HeaderPacket();
                    // Message in the header tells the receiver that the payload holds
                    // MessagePacket entries.
                    header.CommandType = CommandType.Message;
                    header.DataLength = (uint)packetBytes.Length;
                    header.PacketId = 123;
                    header.Version = 1;
                    fullPacketData.AddRange(header.GetBytes());
                    fullPacketData.AddRange(packetBytes);
                    logger.WriteLog(EventLevel.Informational, "ServerHandler::SendMessage - packet list data byte created ");
                    lock (SendLock)
                    {
                        Hpdm.Send(fullPacketData.ToArray(), webSocket);
                    }

                    logger.WriteLog(EventLevel.Verbose, "ServerHandler::SendMessage -end");
                }
                catch (ObjectDisposedException ex)
                {
                    RemoveServer(webSocket);
                    logger.WriteLog(EventLevel.Error, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Requests the schedules for one monitor, passing MonitorId as a decimal string, and joins
        /// the SchedulerDtOs of every server that answers in time.
        /// </summary>
        public List<SchedulerDto> GetSchedule(long monitorId)
        {
            List<SchedulerDto> schedulers = new List<SchedulerDto>();

            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetSchedule - start");

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataRequest = new DataRequest();
                packet.DataRequest.RequestType = DataRequestType.GetSchedulers;
                packet.DataRequest.Criteria = new Dictionary<string, string>();
                // For example, monitorId 7 is sent as "7".
                packet.DataRequest.Criteria.Add("MonitorId", Convert.ToString(monitorId));

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataRequest;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetSchedule - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::GetSchedule - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoReset.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                // Only a GetSchedulers result counts. A SaveSchedulers data reply
                                // would also fill SchedulerDtOs but fails this check.
                                if (autoReset.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])) && dataResult.RequestType == packet.DataRequest.RequestType)
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetSchedule - AutoReset set ");
                                    schedulers.AddRange(dataResult.SchedulerDtOs);

                                    logger.WriteLog(EventLevel.Informational, "ServerHandler::GetSchedule - Receive schedules count:" + dataResult.SchedulerDtOs.Count);
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::GetSchedule - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::GetSchedule -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return schedulers;
        }

        /// <summary>
        /// Sends user preference entries as a DataResult of type UpdateUserPreferences. It returns
        /// true on the first SaveUserPreferences ack with status Ok.
        /// </summary>
        public bool UpdateChartSettings(List<UserPreferencesDto> userPreferencesDTOs)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "ServerHandler::UpdateChartSettings - start");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::UpdateChartSettings - User preference count:" + userPreferencesDTOs.Count);

                PacketParserEngine packet = new PacketParserEngine();
                packet.DataResult = new DataResult();
                packet.DataResult.UserPreferencesDtOs = userPreferencesDTOs;
                // The request type is UpdateUserPreferences, while the ack expected below is
                // SaveUserPreferences.
                packet.DataResult.RequestType = DataRequestType.UpdateUserPreferences;

                List<byte> fullPacketData = new List<byte>();
                byte[] packetBytes = Utilities.SerializeToStream(packet).ToArray();

                HeaderPacket header = new HeaderPacket();
                header.CommandType = CommandType.DataResult;
                header.DataLength = (uint)packetBytes.Length;
                header.PacketId = 123;
                header.Version = 1;

                fullPacketData.AddRange(header.GetBytes());
                fullPacketData.AddRange(packetBytes);
                logger.WriteLog(EventLevel.Informational, "ServerHandler::UpdateChartSettings - packet list data byte created ");
                logger.WriteLog(EventLevel.Informational, "ServerHandler::UpdateChartSettings - server count:" + serverMap.Count);

                foreach (var server in GetServerMap())
                {
                    WebSocket webSocket;
                    GetServerMap().TryGetValue(server.Key, out webSocket);
                    try
                    {
                        if (webSocket != null && webSocket.State == WebSocketState.Open)
                        {
                            lock (SendLock)
                            {
                                autoResetack.Reset();
                                Hpdm.Send(fullPacketData.ToArray(), webSocket);
                                if (autoResetack.WaitOne(Convert.ToInt32(ConfigurationManager.AppSettings["AutoRestTimeOut"])))
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::UpdateChartSettings - AutoReset set ");
                                    // A SaveUserPreferences ack with a failing status is logged,
                                    // and the next server is asked.
                                    if (ackResponse.AckType == AckType.SaveUserPreferences)
                                    {
                                        if (ackResponse.AckStatus == AckStatus.Ok)
                                        {
                                            return true;
                                        }

                                        logger.WriteLog(EventLevel.Warning, "ServerHandler::UpdateChartSettings - Status: " + ackResponse.AckStatus);
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "ServerHandler::UpdateChartSettings - AutoReset Time out! ");
                                }
                            }
                        }

                        logger.WriteLog(EventLevel.Verbose, "ServerHandler::UpdateChartSettings -end");
                    }
                    catch (ObjectDisposedException ex)
                    {
                        RemoveServer(webSocket);
                        logger.WriteLog(EventLevel.Error, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// The receive-side entry point for every decoded frame. A DataResult frame either fills
        /// dataResult and wakes the waiting query, hands a Monitors reply to GetAllMonitors, or
        /// starts a dashboard update. An AcknowledgeResponse frame fills ackResponse and wakes the
        /// save or delete waiter. Other command types are ignored, and any exception is logged, not
        /// thrown.
        /// </summary>
        public static void ProcessReceivedData(HeaderPacket header, byte[] data)
        {
            logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData start");
            try
            {
                if (header.CommandType == CommandType.DataResult)
                {
                    logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData Header Command type DataResult ");
                    // For data results, deserializing and handling both happen under receiveLock,
                    // so frames are processed one at a time.
                    lock (receiveLock)
                    {
                        var packet = (PacketParserEngine)Utilities.DeserializeFromStream(data);
                        // Each type listed here is stored and signaled on autoReset. Some save and
                        // delete types are listed too, yet the save and delete methods in this
                        // class wait on autoResetack, which only an AcknowledgeResponse header
                        // sets. Any DataResult type not listed here and not handled below is
                        // dropped.
                        if (packet.DataResult.RequestType == DataRequestType.MonitorDetails || packet.DataResult.RequestType == DataRequestType.DashBoardStatus || packet.DataResult.RequestType == DataRequestType.FeatureValues || packet.DataResult.RequestType == DataRequestType.LoginData || packet.DataResult.RequestType == DataRequestType.UserPreferences || packet.DataResult.RequestType == DataRequestType.ProfilesDto || packet.DataResult.RequestType == DataRequestType.UsersAdGroup || packet.DataResult.RequestType == DataRequestType.ApplyProfile || packet.DataResult.RequestType == DataRequestType.DeleteProfile || packet.DataResult.RequestType == DataRequestType.AllTags || packet.DataResult.RequestType == DataRequestType.ApplyTag || packet.DataResult.RequestType == DataRequestType.SaveTags || packet.DataResult.RequestType == DataRequestType.DeleteTag || packet.DataResult.RequestType == DataRequestType.RemoveTag || packet.DataResult.RequestType == DataRequestType.GetSchedulers || packet.DataResult.RequestType == DataRequestType.SaveSchedulers || packet.DataResult.RequestType == DataRequestType.SaveOnBoardMonitors || packet.DataResult.RequestType == DataRequestType.OnBoardMonitorDTOs || packet.DataResult.RequestType == DataRequestType.Users || packet.DataResult.RequestType == DataRequestType.FeatureValueByEnum || packet.DataResult.RequestType == DataRequestType.MonitorFileTransferStatus || packet.DataResult.RequestType == DataRequestType.GetTagsForMonitor)
                        {
                            logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData packet DataResult: " + packet.DataResult.RequestType.ToString());
                            // Only the latest reply is kept. If a second one lands before the
                            // waiter reads it, it replaces the first.
                            dataResult = packet.DataResult;
                            // An AutoResetEvent releases one waiter and then clears itself. If no
                            // one is waiting, it stays signaled until the next Reset in a query
                            // method.
                            autoReset.Set();
                        }
                        else if (packet.DataResult.RequestType == DataRequestType.Monitors)
                        {
                            // This flag decides whether a Monitors reply answers a GetAllMonitors
                            // call or arrives as an unrequested update.
                            if (isGetAllCalled)
                            {
                                dataResult = packet.DataResult;
                                monitorPartialAutoReset.Set();
                                // Cleared after one reply, which is why GetAllMonitors raises it
                                // again for each server.
                                isGetAllCalled = false;
                            }
                            else
                            {
                                // Copied into a new list before the thread starts, so the thread
                                // works on a list that this method never touches again.
                                List<MonitorDto> monitorList = new List<MonitorDto>();
                                monitorList.AddRange(packet.DataResult.Monitors);
                                DashboardController dashboardController = new DashboardController();
                                // A new thread per update keeps DashboardController work off the
                                // receive path and outside receiveLock.
                                Thread thread = new Thread(() => dashboardController.GetMonitorUpdate(monitorList));
                                thread.Start();
                            }
                        }
                        else if (packet.DataResult.RequestType == DataRequestType.UpdateMonitors)
                        {
                            // UpdateMonitors replies always go to the dashboard, whatever the
                            // state of isGetAllCalled, and they signal no wait handle.
                            logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData packet DataResult: " + packet.DataResult.RequestType.ToString());
                            List<MonitorDto> monitorList = new List<MonitorDto>();
                            monitorList.AddRange(packet.DataResult.Monitors);

                            DashboardController dashboardController = new DashboardController();
                            Thread thread = new Thread(() => dashboardController.GetMonitorUpdate(monitorList));
                            thread.Start();
                        }
                    }
                }
                else if (header.CommandType == CommandType.AcknowledgeResponse)
                {
                    logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData Header Command type acknowledgement ");

                    // Acknowledgements are deserialized before the lock is taken; only the
                    // store-and-signal step is serialized.
                    var packet =
                        (PacketParserEngine)Utilities.DeserializeFromStream(data);
                    lock (receiveLock)
                    {
                        logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData packet DataResult: " + packet.AckResponse.AckType.ToString());
                        // A new ack overwrites the previous one, whether or not any method read
                        // it.
                        ackResponse = packet.AckResponse;
                        // Every acknowledgement wakes the waiting save or delete call, which then
                        // checks AckType itself and ignores acks meant for other operations.
                        autoResetack.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in deserializing or routing are logged and swallowed, so the caller on
                // the receive side never sees them, and the waiting query simply times out.
                logger.LogException(ex);
            }

            logger.WriteLog(EventLevel.Verbose, "ReceiveHandler::ProcessData End");
        }
    }
}
