/*
 * Turns the out-parameters of one PSP's native call into a PosResult. The timestamp string is
 * parsed with the yyyyMMddHHmmss pattern, and the clock is used instead when the string is
 * missing, all zeros or unparseable. The numeric fields are passed through the PosHelpers
 * formatting calls, and success means an error code of zero.
 */
using System;
using System.Globalization;

namespace TelviZo.Pos.Mappers
{
    /// <summary>
    /// AP's native call returns several out-parameters. The <c>now</c> and <c>culture</c>
    /// parameters exist only so the date logic is testable.
    /// </summary>
    public static class ApMapper
    {
        public static PosResult Map(
            string dateTimeStr, string rrn, int errorCode, string terminalId, string stan, string errorMsg, int amount,
            Func<DateTime> now = null, CultureInfo culture = null)
        {
            now = now ?? (() => DateTime.Now);
            culture = culture ?? CultureInfo.CurrentCulture;

            DateTime date;
            CultureInfo stampCulture = culture;
            // Falls back for null or empty input, for strings that Trim('0') empties such as
            // "00000000000000", and for any string that TryParseStamp rejects.
            if (string.IsNullOrEmpty(dateTimeStr) || dateTimeStr.Trim('0').Length == 0 ||
                !PosHelpers.TryParseStamp(dateTimeStr, "yyyyMMddHHmmss", culture, out date, out stampCulture))
            {
                date = now();
                // Resets the culture because TryParseStamp must assign its out value even when it
                // fails, so the fallback time would otherwise be formatted with whatever that call
                // left behind.
                stampCulture = culture;
            }

            return new PosResult
            {
                Date = PosHelpers.FormatStamp(date, "yyyy/MM/dd", stampCulture),
                Time = PosHelpers.FormatStamp(date, "HH:mm:ss", stampCulture),
                Amount = PosHelpers.AddCommaToNumber(amount),
                Reference = PosHelpers.DeleteZeroAtFirst(rrn),
                Success = errorCode == 0,
                TerminalId = PosHelpers.DeleteZeroAtFirst(terminalId),
                TrackingId = PosHelpers.DeleteZeroAtFirst(stan),
                Message = PosHelpers.DeleteZeroAtFirst(errorMsg),
                Raw = new { dateTimeStr, rrn, errorCode, terminalId, stan, errorMsg }
            };
        }
    }
}
