/*
 * Holds the JSON response shape for one PSP and maps it to a PosResult. Map needs the nested
 * Result object. Without it, Map returns a failure with a fixed message. Otherwise Map copies the
 * identifiers, using PosHelpers.DeleteZeroAtFirst on most of them, and passes the device's date
 * and time through as given.
 */
namespace TelviZo.Pos.Mappers
{
    /// <summary>The Iran Kish JSON response.</summary>
    public sealed class IranKishResponse
    {
        public string ActionResult { get; set; }
        public string Description { get; set; }
        public IranKishResult Result { get; set; }
    }

    public sealed class IranKishResult
    {
        public string RRN { get; set; }
        public string RespCode { get; set; }
        public string SerialNo { get; set; }
        public string TransactionDate { get; set; }   // yyyy/MM/dd
        public string TransactionTime { get; set; }   // HH:mm
        public string Amount { get; set; }
        public string TerminalId { get; set; }
        public string TraceNo { get; set; }
        public string Pan { get; set; }
        public string PaymentlId { get; set; }
        public string CRCResponse { get; set; }
    }

    public static class IranKishMapper
    {
        public static PosResult Map(IranKishResponse response, int amount)
        {
            // Covers both a null response and a response without Result. This message is fixed
            // English because Map takes no language, and Raw still holds the response, which may
            // be null.
            if (response?.Result == null)
                return new PosResult { Success = false, Message = "No result from device", Raw = response };

            var r = response.Result;
            return new PosResult
            {
                Success = PosHelpers.DeleteZeroAtFirst(r.RespCode) == "0",
                TrackingId = r.RRN,
                Reference = PosHelpers.DeleteZeroAtFirst(r.TraceNo),
                Amount = PosHelpers.AddCommaToNumber(amount),
                TerminalId = PosHelpers.DeleteZeroAtFirst(r.TerminalId),
                SerialNo = PosHelpers.DeleteZeroAtFirst(r.SerialNo),
                Date = r.TransactionDate,
                Time = r.TransactionTime,
                CardNumber = r.Pan,
                Raw = response
            };
        }
    }
}
