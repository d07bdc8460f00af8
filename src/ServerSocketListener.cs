/*
 * Listens over TCP on the address and port named by the ServerSocketAddress and ServerSocketPort
 * app settings, and does the WebSocket opening handshake itself. Each accepted client gets its own
 * background thread, which reads messages until the connection ends. Initialize packets go to that
 * connection's own ServerHandler, and all other packets go to the shared
 * ServerHandler.ProcessReceivedData. Stop closes the listener, which makes the pending accept
 * throw and so ends the accept loop; Stop has nothing to close before Start has run.
 */
namespace IXVEVO.Hinch.Server.Web
{
    using System;
    using System.Configuration;
    using System.Diagnostics.Tracing;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using IXVEVO.Displays.CommandEngine.Communication;
    using IXVEVO.Displays.CommandEngine.PacketParser;
    using IXVEVO.Displays.CommandEngine.Util;
    using IXVEVO.Displays.Enum;
    using IXVEVO.Displays.Log;

    /// <summary>
    /// Accepts the WebSocket connections of the display-management servers and hands what they send
    /// to <see cref="ServerHandler"/>.
    /// </summary>
    public static class ServerSocketListener
    {
        /// <summary>
        /// The fixed GUID of the WebSocket handshake. The client checks the accept value against
        /// it, so it must stay exactly this text.
        /// </summary>
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private static readonly ILogger logger = UnityConfig.LoggerInstance;
        /// <summary>
        /// Set by Start; until then it is null, and Stop allows for that with the null-conditional
        /// call.
        /// </summary>
        private static TcpListener listener;

        public static void Start()
        {
            // IPAddress.Parse throws on a missing or malformed setting. Convert.ToInt32 gives 0
            // for a missing port, which lets the system choose any free port.
            var address = IPAddress.Parse(ConfigurationManager.AppSettings["ServerSocketAddress"]);
            var port = Convert.ToInt32(ConfigurationManager.AppSettings["ServerSocketPort"]);
            listener = new TcpListener(address, port);
            listener.Start();
            logger.WriteLog(EventLevel.Informational, "ServerSocketListener::Start - listening on " + address + ":" + port);
            // Runs on the thread pool so that Application_Start returns at once; the task is not
            // awaited.
            Task.Run(AcceptLoop);
        }

        public static void Stop()
        {
            listener?.Stop();
        }

        private static async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                    return;
                }

                // Serve reads synchronously for as long as the connection lasts, so each client
                // needs a thread of its own. IsBackground keeps these threads from holding the
                // process open.
                var thread = new Thread(() => Serve(client)) { IsBackground = true };
                thread.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            WebSocket webSocket = null;
            try
            {
                var stream = client.GetStream();
                // Null means the handshake failed: either the stream ended before the blank line
                // or the request had no Sec-WebSocket-Key.
                webSocket = Upgrade(stream);
                if (webSocket == null)
                {
                    client.Close();
                    return;
                }

                // One handler per connection; the socket is given to it only when an Initialize
                // packet arrives.
                var serverHandler = new ServerHandler();
                byte[] message;
                while ((message = Hpdm.Receive(webSocket)) != null)
                {
                    // Each message is a header of HeaderPacket.Size bytes followed by DataLength
                    // payload bytes. If the message is shorter than the header claims, Array.Copy
                    // throws and the catch below ends the connection.
                    var header = new HeaderPacket(message);
                    var data = new byte[header.DataLength];
                    Array.Copy(message, HeaderPacket.Size, data, 0, data.Length);
                    // The Initialize payload is deserialized as a PacketParserEngine. Other
                    // command types are passed on with the header and the raw payload, still
                    // serialized.
                    if (header.CommandType == CommandType.Initialize)
                    {
                        serverHandler.ServerMapUpdate((PacketParserEngine)Utilities.DeserializeFromStream(data), webSocket);
                    }
                    else
                    {
                        ServerHandler.ProcessReceivedData(header, data);
                    }
                }

                webSocket.Dispose();
            }
            catch (Exception ex)
            {
                // A failure in the handshake, parsing or handling is logged and ends only this
                // connection; the thread then goes on to the cleanup.
                logger.LogException(ex);
            }

            // A server whose connection has ended, closed or broken, is no longer sent requests.
            ServerHandler.RemoveServer(webSocket);
            client.Close();
        }

        /// <summary>Answers the HTTP upgrade request and wraps the stream as a server WebSocket.</summary>
        private static WebSocket Upgrade(NetworkStream stream)
        {
            // Reads one byte at a time up to the blank line, so no byte of the first WebSocket
            // frame after the headers is consumed here.
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                var next = stream.ReadByte();
                if (next < 0)
                {
                    return null;
                }

                request.Append((char)next);
            }

            // The header name is matched ignoring case. Its value starts after the 18 characters
            // of "Sec-WebSocket-Key:" and is trimmed of the space that follows them.
            var keyLine = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)
                .FirstOrDefault(x => x.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase));
            if (keyLine == null)
            {
                return null;
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                // The accept value is the Base64 of the SHA-1 hash of the key text with the GUID
                // appended.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(keyLine.Substring(18).Trim() + WebSocketGuid)));
            }

            // The 101 reply must end with a blank line; after it the stream carries only WebSocket
            // frames.
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            // Passing true makes this the server side, so frames from the client are expected
            // masked and frames sent from here go unmasked. No subprotocol is set, and 30 seconds
            // is the keep-alive interval.
            return WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        }
    }
}
