// STAND-IN for the PCPOS SDK (Parsian / Novin): only the members PcPosDriver and PcPosRecovery use.
// send_transaction connects to the card reader, sends the amount, and raises GetResponse from its own
// thread with the reader's reply (or a failed reply when the reader can't be reached).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using PaymentSdks;

namespace Intek.PcPosLibrary
{
    public delegate void ResponseHandler(string response);

    public class PCPOS
    {
        public enum cnType { Lan }

        /// <summary>The raw reply when no reply could be had: RS=50, failure to communicate.</summary>
        private const string NoReply = "50";

        // The connection to the reader; closed (not cleared) once the reply is in.
        private TcpClient client;

        public cnType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Amount { get; set; }
        public PcPosResponse Response { get; } = new PcPosResponse();

        public event ResponseHandler GetResponse;

        public void send_transaction()
        {
            client = null;
            TcpClient link;
            try
            {
                link = ReaderLink.Connect(Ip, Port, 10000);
                ReaderLink.Send(link, "SALE " + Amount);
            }
            catch (Exception)
            {
                Raise(NoReply);
                return;
            }
            client = link;
            new Thread(() =>
            {
                string raw;
                try { raw = ReaderLink.ReadLine(link) ?? NoReply; }
                catch (Exception) { raw = NoReply; }
                link.Close();
                GetResponse?.Invoke(raw);
            }) { IsBackground = true, Name = "pcpos-reply" }.Start();
        }

        private void Raise(string raw)
        {
            new Thread(() => GetResponse?.Invoke(raw)) { IsBackground = true, Name = "pcpos-reply" }.Start();
        }
    }

    public class PcPosResponse
    {
        /// <summary>
        /// The reply as key=value lines joined by CRLF: RS (response code), TR (trace), RN (RRN),
        /// TM (terminal), SR (serial), TI (date-time yyyy/MM/dd-HH:mm:ss), PN (card number).
        /// </summary>
        public string GetParsedResp(string raw)
        {
            var reply = ReaderReply.Parse(raw);
            if (reply == null) return "RS=" + (raw ?? "").Trim().Split(' ')[0];
            var lines = new List<string>
            {
                "RS=" + reply.Code,
                "TR=" + reply.Stan,
                "RN=" + reply.Rrn,
                "TM=" + reply.Terminal,
                "SR=" + reply.SerialNo,
                "TI=" + reply.Stamp.ToString("yyyy/MM/dd-HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                "PN=" + reply.Pan
            };
            return string.Join("\r\n", lines);
        }
    }
}
