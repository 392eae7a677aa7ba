/*
 * Maps one PSP's typed response onto a PosResult. Date and time come from the supplied DateTime,
 * formatted in the given culture or the current one. Success is decided by the response code after
 * PosHelpers.DeleteZeroAtFirst.
 */
using System;
using System.Globalization;

namespace TelviZo.Pos.Mappers
{
    public static class SepMapper
    {
        public static PosResult Map(
            string responseCode, string rrn, string traceNumber, string terminalId, string serialId,
            DateTime createdDateTime, string cardNumberMask, string responseDescription,
            int amount, CultureInfo culture = null)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            return new PosResult
            {
                Success = PosHelpers.DeleteZeroAtFirst(responseCode) == "0",
                TrackingId = rrn,
                Reference = PosHelpers.DeleteZeroAtFirst(traceNumber),
                Amount = PosHelpers.AddCommaToNumber(amount),
                TerminalId = PosHelpers.DeleteZeroAtFirst(terminalId),
                SerialNo = PosHelpers.DeleteZeroAtFirst(serialId),
                Date = PosHelpers.FormatStamp(createdDateTime, "yyyy/MM/dd", culture),
                Time = PosHelpers.FormatStamp(createdDateTime, "HH:mm", culture),
                CardNumber = cardNumberMask,
                Message = responseDescription,
                Raw = new { responseCode, rrn, traceNumber, terminalId, serialId, cardNumberMask, responseDescription }
            };
        }
    }
}
