// Stand-in for a display-management server (a real one commands the monitors of many PCs): it
// connects to the console, announces itself, and answers the console's packets from the in-memory
// store that Store.cs keeps.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using IXVEVO.Displays.CommandEngine.Communication;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.Util;
using IXVEVO.Displays.Enum;

namespace DisplayServer
{
    public static class Program
    {
        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            var hostName = settings["HostName"];
            var store = Store.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["DataFile"]), hostName);
            var uri = new Uri(settings["ConsoleSocketUrl"]);
            while (true)
            {
                try
                {
                    using (var socket = new ClientWebSocket())
                    {
                        socket.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
                        Console.WriteLine("Connected to " + uri + " as " + hostName);
                        Send(socket, CommandType.Initialize, new PacketParserEngine { InitializePacket = new InitializePacket { HostName = hostName } });
                        byte[] message;
                        while ((message = Hpdm.Receive(socket)) != null)
                        {
                            var header = new HeaderPacket(message);
                            var data = new byte[header.DataLength];
                            Array.Copy(message, HeaderPacket.Size, data, 0, data.Length);
                            foreach (var reply in store.Handle(header.CommandType, Utilities.DeserializeFromStream(data)))
                            {
                                Send(socket, reply.Key, reply.Value);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Not connected to " + uri + ": " + ex.GetBaseException().Message);
                }

                Thread.Sleep(2000);
            }
        }

        private static void Send(WebSocket socket, CommandType commandType, PacketParserEngine packet)
        {
            var data = Utilities.SerializeToStream(packet).ToArray();
            var header = new HeaderPacket { CommandType = commandType, DataLength = (uint)data.Length, PacketId = 123, Version = 1 };
            var message = new List<byte>(header.GetBytes());
            message.AddRange(data);
            Hpdm.Send(message.ToArray(), socket);
        }
    }
}
