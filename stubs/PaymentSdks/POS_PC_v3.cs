// STAND-IN for Behpardakht (Mellat)'s POS_PC_v3 SDK: only the members BehPardakhtDriver calls.
// Debits_Goods_And_Service makes a real TCP exchange with the card reader at POS_IpPort.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using PaymentSdks;

namespace POS_PC_v3
{
    /// <summary>
    /// Makes a purchase as one TCP line exchange with the card reader. The static POS_IpPort, when
    /// set, gives the address, port and timeout, else the instance's Connection values do. Connect,
    /// send and read failures each map to their own return_codes value, and an unparsable reply or
    /// a non-numeric code gives ERR_POS_PC_OTHER. Otherwise the reader's code becomes ReturnCode,
    /// with the reply's RRN in TraceNumber and its STAN in AccountNo.
    /// </summary>
    public class Transaction
    {
        private readonly Connection _connection;

        public Transaction(Connection connection) { _connection = connection; }

        public class Connection
        {
            public static string POSPC_CommunicationType { get; set; }
            public static TcpIpInfo POS_IpPort { get; set; }
            public string CommunicationType { get; set; }
            public int POSPC_TCPCOMMU_SocketRecTimeout { get; set; }
            public short POS_PORTtcp { get; set; }
            public string POS_IP { get; set; }

            public class TcpIpInfo
            {
                public string IP { get; set; }
                public short PORT { get; set; }
                public int ReadTimeout { get; set; }
            }
        }

        /// <summary>A purchase of the given amount (rials) on the reader.</summary>
        public Result Debits_Goods_And_Service(string sessionId, string orderId, string quantity, string amount,
                                               string invoiceNumber, string merchantSite, string reserved)
        {
            var to = Connection.POS_IpPort;
            string ip = to?.IP ?? _connection.POS_IP;
            int port = to?.PORT ?? _connection.POS_PORTtcp;
            int timeout = to?.ReadTimeout > 0 ? to.ReadTimeout : _connection.POSPC_TCPCOMMU_SocketRecTimeout;

            TcpClient client;
            try { client = ReaderLink.Connect(ip, port, timeout); }
            catch (Exception) { return new Result { ReturnCode = (int)Result.return_codes.ERR_PC_TCP_SOCKET_FAILED }; }
            using (client)
            {
                try { ReaderLink.Send(client, "SALE " + amount); }
                catch (IOException) { return new Result { ReturnCode = (int)Result.return_codes.ERR_PC_TCP_SOCKET_SEND_MSG_FAILED }; }

                string line;
                try { line = ReaderLink.ReadLine(client); }
                catch (IOException) { return new Result { ReturnCode = (int)Result.return_codes.ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED }; }

                var reply = ReaderReply.Parse(line);
                if (reply == null || !int.TryParse(reply.Code, out int code))
                    return new Result { ReturnCode = (int)Result.return_codes.ERR_POS_PC_OTHER };
                return new Result
                {
                    ReturnCode = code,
                    TraceNumber = reply.Rrn,
                    AccountNo = reply.Stan,
                    TerminalNo = reply.Terminal,
                    PAN = reply.Pan,
                    TransactionDate = reply.Stamp.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
                    TransactionTime = reply.Stamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                };
            }
        }
    }

    public class Result
    {
        /// <summary>The reader's own response code (0 approves), or one of the SDK's codes below.</summary>
        public int ReturnCode { get; set; }
        public string TraceNumber { get; set; }
        public string AccountNo { get; set; }
        public string TerminalNo { get; set; }
        public string PAN { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }

        public enum return_codes
        {
            RET_OK = 0,
            ERR_POS_PC_OTHER = 1001,
            ERR_PC_TCP_SOCKET_FAILED = 1002,
            ERR_PC_TCP_SOCKET_SEND_MSG_FAILED = 1003,
            ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED = 1004
        }
    }
}
