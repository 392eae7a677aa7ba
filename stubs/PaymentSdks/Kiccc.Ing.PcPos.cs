// STAND-IN for Iran Kish's Kiccc.Ing.PcPos SDK: only the members IranKishDriver calls.
// Sale makes a real TCP exchange with the card reader and answers with the SDK's JSON reply.
using System.Globalization;
using Newtonsoft.Json;
using PaymentSdks;

namespace Kiccc.Ing.PcPos.Core
{
    public interface IntractingCore
    {
        /// <summary>A purchase of the given amount; the reply is the SDK's JSON text.</summary>
        string Sale(string amount);
    }
}

namespace Kiccc.Ing.PcPos.TotalPOS
{
    public class Total : Core.IntractingCore
    {
        private string _ip;
        private int _port, _timeoutSeconds;

        /// <summary>The reader's address; the terminal's own ids are the reader's to know.</summary>
        public void InitiateService(string serialNo, string merchantId, string terminalId, string ip, int port, int timeoutSeconds)
        {
            _ip = ip; _port = port; _timeoutSeconds = timeoutSeconds;
        }

        string Core.IntractingCore.Sale(string amount)
        {
            // An unreachable reader throws (SocketException / IOException) to the caller.
            var reply = ReaderReply.Parse(ReaderLink.Exchange(_ip, _port, "SALE " + amount, _timeoutSeconds * 1000));
            if (reply == null)
                return JsonConvert.SerializeObject(new { ActionResult = "Failed", Description = "Unreadable reply from the reader" });
            return JsonConvert.SerializeObject(new
            {
                ActionResult = reply.Code == "00" ? "Succeeded" : "Failed",
                Description = "Reader response " + reply.Code,
                Result = new
                {
                    RRN = reply.Rrn,
                    RespCode = reply.Code,
                    SerialNo = reply.SerialNo,
                    TransactionDate = reply.Stamp.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
                    TransactionTime = reply.Stamp.ToString("HH:mm", CultureInfo.InvariantCulture),
                    Amount = amount,
                    TerminalId = reply.Terminal,
                    TraceNo = reply.Stan,
                    Pan = reply.Pan
                }
            });
        }
    }
}
