// STAND-IN support: the TCP exchange that the vendor SDK replacements in this folder make with the
// card reader (stubs/CardReader speaks the same line protocol: SALE <amount> / TEST).
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PaymentSdks
{
    /// <summary>A reader's SALE reply: code rrn stan terminal serialNo yyyyMMddHHmmss pan.</summary>
    internal sealed class ReaderReply
    {
        public string Code, Rrn, Stan, Terminal, SerialNo, Pan;
        public DateTime Stamp;

        public static ReaderReply Parse(string line)
        {
            string[] f = (line ?? "").Trim().Split(' ');
            if (f.Length != 7 || !DateTime.TryParseExact(f[5], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var stamp))
                return null;
            return new ReaderReply { Code = f[0], Rrn = f[1], Stan = f[2], Terminal = f[3], SerialNo = f[4], Stamp = stamp, Pan = f[6] };
        }
    }

    internal static class ReaderLink
    {
        public static TcpClient Connect(string ip, int port, int timeoutMs)
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(ip, port).Wait(timeoutMs))
                    throw new SocketException((int)SocketError.TimedOut);
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;
                return client;
            }
            catch (AggregateException ex)
            {
                client.Close();
                throw ex.GetBaseException();
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        public static void Send(TcpClient client, string request)
        {
            var bytes = Encoding.ASCII.GetBytes(request + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The reply line, or null when the reader closed without one.</summary>
        public static string ReadLine(TcpClient client)
        {
            var sb = new StringBuilder();
            var stream = client.GetStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') sb.Append((char)b);
            return b < 0 && sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>One whole exchange: connect, send, read the reply line.</summary>
        public static string Exchange(string ip, int port, string request, int timeoutMs)
        {
            using (var client = Connect(ip, port, timeoutMs))
            {
                Send(client, request);
                return ReadLine(client);
            }
        }
    }
}
