// Stand-in for the maker's engine library (not to be had): serialization, the socket send,
// password hashing and the logger interface.
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IXVEVO.Displays.CommandEngine.Util
{
    public static class Utilities
    {
        public static MemoryStream SerializeToStream(object value)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, value);
            return stream;
        }

        public static object DeserializeFromStream(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}

namespace IXVEVO.Displays.CommandEngine.Communication
{
    public static class Hpdm
    {
        /// <summary>Sends the bytes as one binary WebSocket message and waits until it is sent.</summary>
        public static void Send(byte[] data, WebSocket webSocket)
        {
            webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        /// <summary>Reads one whole message; null when the other side closes the connection.</summary>
        public static byte[] Receive(WebSocket webSocket)
        {
            var buffer = new byte[65536];
            using (var message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }

                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                return message.ToArray();
            }
        }
    }
}

namespace IXVEVO.Displays.Crypto
{
    public class CipherHandler
    {
        internal static byte[] NewSalt()
        {
            var salt = new byte[8];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            return salt;
        }

        /// <summary>Base64 of the SHA-256 hash of the salt followed by the password's UTF-8 bytes.</summary>
        public string EncodePasswordWithSalt(string password, byte[] salt)
        {
            var passwordBytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
            var salted = new byte[salt.Length + passwordBytes.Length];
            salt.CopyTo(salted, 0);
            passwordBytes.CopyTo(salted, salt.Length);
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(salted));
            }
        }
    }
}

namespace IXVEVO.Displays.Log
{
    public interface ILogger
    {
        void Clean();

        void LogException(string source, Exception ex);

        void LogException(Exception ex);

        void WriteLog(EventLevel logType, string message);

        void WriteLog(string source, EventLevel logType, string message);
    }
}
