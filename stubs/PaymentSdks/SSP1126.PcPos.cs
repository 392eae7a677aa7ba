// STAND-IN for SEP's SSP1126.PcPos SDK: only the members SepDriver calls and SepRecovery reflects on
// (PcPosFactory._network, its Channel with isConnected()/closeSocket(), and SSPPosResult).
// The SDK is given only the reader's IP, so it talks to the reader on one fixed port, ReaderPort.
using System;
using System.IO;
using System.Net.Sockets;
using PaymentSdks;

namespace SSP1126.PcPos.BaseClasses
{
    public enum ResponseLanguage { EN }

    public enum AsyncType { Sync }

    public class PcPosResult
    {
        public string ResponseCode { get; set; }
        public string RRN { get; set; }
        public string TraceNumber { get; set; }
        public string TerminalId { get; set; }
        public string SerialId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string CardNumberMask { get; set; }
        public string ResponseDescription { get; set; }
    }
}

namespace SSP1126.PcPos.Infrastructure
{
    using SSP1126.PcPos.BaseClasses;

    public class PcPosFactory
    {
        /// <summary>The port SEP readers listen on.</summary>
        public const int ReaderPort = 8888;

        private readonly SepNetwork _network = new SepNetwork();
        private string _ip;
        private int _timeoutSeconds = 10;

        public bool SetLan(string ip)
        {
            if (!System.Net.IPAddress.TryParse(ip, out _)) return false;
            _ip = ip;
            return true;
        }

        public void Initialization(ResponseLanguage language, int timeoutSeconds, AsyncType asyncType)
        {
            _timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// A purchase: null when the reader could not be reached (SSPPosResult then holds why) or
        /// when its reply could not be read (SSPPosResult stays null: the request went out).
        /// </summary>
        public PcPosResult PcStarterPurchase(string amount, string payerId, string resNum, string additionalData, string terminalNumber)
        {
            _network.SSPPosResult = null;
            if (!_network.Channel.connect(_ip, ReaderPort, _timeoutSeconds * 1000))
            {
                _network.SSPPosResult = new PcPosResult { ResponseCode = "-1", ResponseDescription = "Could not connect to the reader" };
                return null;
            }
            try
            {
                var reply = ReaderReply.Parse(_network.Channel.exchange("SALE " + amount));
                if (reply == null) return null;
                return _network.SSPPosResult = new PcPosResult
                {
                    ResponseCode = reply.Code,
                    RRN = reply.Rrn,
                    TraceNumber = reply.Stan,
                    TerminalId = reply.Terminal,
                    SerialId = reply.SerialNo,
                    CreatedDateTime = reply.Stamp,
                    CardNumberMask = reply.Pan,
                    ResponseDescription = reply.Code == "00" ? "Approved" : "Declined (" + reply.Code + ")"
                };
            }
            catch (IOException) { return null; }
            finally { _network.Channel.closeSocket(); }
        }

        /// <summary>The reader's answer to a test message, or null when it gave none.</summary>
        public string ConnectionTest()
        {
            try { return ReaderLink.Exchange(_ip, ReaderPort, "TEST", _timeoutSeconds * 1000); }
            catch (Exception) { return null; }
        }
    }

    internal class SepNetwork
    {
        public BaseChannel Channel { get; } = new BaseChannel();
        public PcPosResult SSPPosResult;
    }

    internal class BaseChannel
    {
        private TcpClient _socket;

        public bool connect(string ip, int port, int timeoutMs)
        {
            try { _socket = ReaderLink.Connect(ip, port, timeoutMs); return true; }
            catch (Exception) { _socket = null; return false; }
        }

        public string exchange(string request)
        {
            ReaderLink.Send(_socket, request);
            return ReaderLink.ReadLine(_socket);
        }

        public bool isConnected() => _socket != null && _socket.Connected;

        public void closeSocket()
        {
            _socket?.Close();
        }
    }
}
