// STAND-IN for a card reader (a device): it is not the vendors' firmware. One process on
// 127.x answers the vendor SDK replacements in stubs/PaymentSdks and AP's own $PCBUY protocol
// (PosInterface.SendInfo), over TCP or over a serial line (a pseudo-terminal stands for the cable).
//
// Start: mono CardReader.exe [--ip 127.0.0.1] [--port 1024] [--serial /dev/pts/N]
//                            [--terminal 10000001] [--merchant 200000001] [--serial-no 1234567]
//
// Approval rule: an amount divisible by 7 is declined with code 51 (insufficient funds), an amount
// that is not a positive number with code 12; any other amount is approved with code 0.
//
// SDK line protocol (one request line, one reply line, one connection each):
//   SALE <amount>\n -> <code> <rrn> <stan> <terminal> <serialNo> <yyyyMMddHHmmss> <pan>\n
//   TEST\n          -> OK <terminal> <serialNo>\n
// AP protocol: $PCBUY,<amount>,<bill>,<yyyyMMddHHmmss>,<id>,*<xor>\r\n is answered with
//   $POSBUY,<code>,<amount>,<rrn>,<stan>,<yyyyMMddHHmmss>,<merchant>,<terminal>,<id>,*<xor>\r\n
// where <xor> is the hex XOR of the bytes between '$' and '*'. Over TCP the reply goes back on a
// new connection to the same port of the caller, as AP readers do; over serial on the same line.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CardReader
{
    internal static class Program
    {
        static string _terminal = "10000001", _merchant = "200000001", _serialNo = "1234567";
        static int _stan;

        static int Main(string[] args)
        {
            IPAddress ip = IPAddress.Loopback;
            int port = 1024;
            string serial = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--ip": ip = IPAddress.Parse(args[i + 1]); break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--serial": serial = args[i + 1]; break;
                    case "--terminal": _terminal = args[i + 1]; break;
                    case "--merchant": _merchant = args[i + 1]; break;
                    case "--serial-no": _serialNo = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (serial != null) { ServeSerial(serial); return 0; }
            ServeTcp(new IPEndPoint(ip, port));
            return 0;
        }

        static void ServeTcp(IPEndPoint at)
        {
            bool announced = false;
            while (true)
            {
                var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // An AP caller may still hold the port for its reply listener: wait until it lets go.
                while (true)
                {
                    try { listener.Bind(at); break; }
                    catch (SocketException) { Thread.Sleep(5); }
                }
                listener.Listen(1);
                if (!announced) Console.WriteLine($"card reader listening on {at}");
                announced = true;
                Socket conn = listener.Accept();
                // A reader serves one caller at a time, and an AP caller listens on this very
                // port for the reply, so the port is given up at once (the caller's bind waits for
                // it under stubs/native/libportwait.so, as if the reader were another host).
                listener.Close();
                try { Handle(conn, at); }
                catch (Exception ex) { Console.WriteLine("request failed: " + ex.Message); }
            }
        }

        static void Handle(Socket conn, IPEndPoint at)
        {
            var caller = (IPEndPoint)conn.RemoteEndPoint;
            string request;
            using (var stream = new NetworkStream(conn, true))
            {
                stream.ReadTimeout = 10000;
                request = ReadLine(stream);
                if (request == null) return;
                Console.WriteLine("<- " + request.TrimEnd());
                if (!request.StartsWith("$"))
                {
                    var reply = Encoding.ASCII.GetBytes(AnswerSdk(request.Trim()) + "\n");
                    stream.Write(reply, 0, reply.Length);
                    return;
                }
            }
            string answer = AnswerAp(request);
            if (answer == null) return;
            // The reply goes on a new connection to the caller's listener on the same port.
            for (int attempt = 0; attempt < 250; attempt++)
            {
                using (var back = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    try
                    {
                        back.Bind(new IPEndPoint(at.Address, 0));
                        back.Connect(new IPEndPoint(caller.Address, at.Port));
                        back.Send(Encoding.ASCII.GetBytes(answer));
                        Console.WriteLine("-> " + answer.TrimEnd());
                        back.Shutdown(SocketShutdown.Send);
                        return;
                    }
                    catch (SocketException) { Thread.Sleep(20); }
                }
            }
            Console.WriteLine("caller never listened for the reply");
        }

        static void ServeSerial(string device)
        {
            Console.WriteLine($"card reader on serial line {device}");
            // One stream each way: a shared read/write buffer would send what was read back out.
            using (var input = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var line = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                while (true)
                {
                    string request = ReadLine(input);
                    if (request == null) return;
                    Console.WriteLine("<- " + request.TrimEnd());
                    string answer = request.StartsWith("$") ? AnswerAp(request) : AnswerSdk(request.Trim()) + "\n";
                    if (answer == null) continue;
                    var bytes = Encoding.ASCII.GetBytes(answer);
                    line.Write(bytes, 0, bytes.Length);
                    line.Flush();
                    Console.WriteLine("-> " + answer.TrimEnd());
                }
            }
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                sb.Append((char)b);
                if (b == '\n') return sb.ToString();
            }
            return sb.Length == 0 ? null : sb.ToString();
        }

        static int Decide(string amount)
        {
            if (!long.TryParse(amount, out long value) || value <= 0) return 12;
            return value % 7 == 0 ? 51 : 0;
        }

        static string Stamp() => DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

        static string AnswerSdk(string request)
        {
            string[] words = request.Split(' ');
            if (words[0] == "TEST") return $"OK {_terminal} {_serialNo}";
            if (words[0] != "SALE" || words.Length < 2) return "ERR";
            int stan = Interlocked.Increment(ref _stan);
            return $"{Decide(words[1]):00} {200000000 + stan} {stan:000000} {_terminal} {_serialNo} {Stamp()} 603799******{stan % 10000:0000}";
        }

        static string AnswerAp(string request)
        {
            // $PCBUY,<amount>,<bill>,<stamp>,<id>,*<xor>
            int star = request.IndexOf('*');
            if (!request.StartsWith("$PCBUY,") || star < 0) return null;
            string body = request.Substring(1, star - 1);
            if (request.Substring(star + 1).Trim() != Xor(body)) { Console.WriteLine("bad checksum"); return null; }
            string[] f = body.Split(',');
            string amount = f[1], id = f[4];
            int stan = Interlocked.Increment(ref _stan);
            string reply = $"POSBUY,{Decide(amount)},{amount},{200000000 + stan},{stan},{Stamp()},{_merchant},{_terminal},{id},";
            return "$" + reply + "*" + Xor(reply) + "\r\n";
        }

        static string Xor(string s)
        {
            byte x = 0;
            foreach (byte b in Encoding.ASCII.GetBytes(s)) x ^= b;
            return x.ToString("X2");
        }
    }
}
