/*
 * Maps one PSP's result onto a PosResult. That result arrives as a return-code name plus strings.
 * Success and the user message both come from that name; MapMessage picks a PosStrings entry in
 * the requested language. The device's date and time are used as given unless the date is empty or
 * contains "00000", in which case the injectable clock is formatted instead. The now and culture
 * defaults let tests fix the clock.
 */
using System;
using System.Globalization;

namespace TelviZo.Pos.Mappers
{
    /// <summary>
    /// Maps Behpardakht's PinPadClient result — exposed as strings, not numeric codes —
    /// onto the normalised shape.
    /// </summary>
    public static class BehPardakhtMapper
    {
        public static PosResult Map(
            string returnCodeName, string traceNumber, string accountNo, string terminalNo,
            string pan, string transactionDate, string transactionTime, int amount, string lang,
            Func<DateTime> now = null, CultureInfo culture = null)
        {
            now = now ?? (() => DateTime.Now);
            culture = culture ?? CultureInfo.CurrentCulture;

            var res = new PosResult
            {
                Amount = PosHelpers.AddCommaToNumber(amount),
                Reference = PosHelpers.DeleteZeroAtFirst(traceNumber),
                Success = returnCodeName == "RET_OK",
                TerminalId = PosHelpers.DeleteZeroAtFirst(terminalNo),
                TrackingId = PosHelpers.DeleteZeroAtFirst(accountNo),
                CardNumber = pan,
                Message = MapMessage(returnCodeName, lang),
                Raw = new { returnCodeName, traceNumber, accountNo, terminalNo, pan }
            };

            // Any run of five zeros anywhere in the date string counts as a blank device date.
            if (!string.IsNullOrEmpty(transactionDate) && !transactionDate.Contains("00000"))
            {
                // The device's date and time strings are stored without validation or
                // reformatting.
                res.Date = transactionDate;
                res.Time = transactionTime;
            }
            else
            {
                var dt = now();
                res.Date = PosHelpers.FormatStamp(dt, "yyyy/MM/dd", culture);
                // The fallback time has no seconds, unlike the HH:mm:ss shape that ApMapper
                // produces.
                res.Time = PosHelpers.FormatStamp(dt, "HH:mm", culture);
            }

            return res;
        }

        public static string MapMessage(string returnCodeName, string lang)
        {
            // Matching is case-sensitive. Unknown names, and null, reach the default and report
            // NotSuccess, and the five connection and socket codes all share one message.
            switch (returnCodeName)
            {
                case "ERR_POS_PC_OTHER":
                    return PosStrings.Get(PosMsg.ErrorOther, lang);
                case "RET_OK":
                    return PosStrings.Get(PosMsg.SuccessPayment, lang);
                case "RET_POS_Busy":
                    return PosStrings.Get(PosMsg.Busy, lang);
                case "ERR_POS_COMMUNICATION":
                case "ERR_PC_PORT_TIMEOUT_FOR_SEND":
                case "ERR_PC_TCP_SOCKET_FAILED":
                case "ERR_PC_TCP_SOCKET_SEND_MSG_FAILED":
                case "ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED":
                    return PosStrings.Get(PosMsg.SocketDisconnected, lang);
                default:
                    return PosStrings.Get(PosMsg.NotSuccess, lang);
            }
        }
    }
}
