/*
 * Reads a PCPos.dll response made of key=value lines into a PosResult. Recognised keys overwrite
 * the matching fields, unknown keys are ignored, and the RS code decides success. A non-"00" code
 * is turned into a localised message by MapError. The amount always comes from the caller, not the
 * text.
 */
using System;

namespace TelviZo.Pos.Mappers
{
    /// <summary>
    /// Parses the PCPos.dll key=value response text (one pair per line).
    /// RS=00 is success; any other result code is mapped to a message.
    /// </summary>
    public static class PcPosResponseParser
    {
        public static PosResult Parse(string parsedResponse, int amount, string lang)
        {
            var result = new PosResult { Amount = PosHelpers.AddCommaToNumber(amount), Raw = parsedResponse };

            // A null response yields Success false with no message, only Amount and Raw set.
            if (parsedResponse == null) return result;

            // Only CRLF separates lines; text separated by bare "\n" stays one line, which then
            // usually splits into more than two parts and is skipped.
            var lines = parsedResponse.Split(new[] { "\r\n" }, StringSplitOptions.None);
            foreach (var l in lines)
            {
                var pair = l.Split('=');
                // Lines without '=' are skipped, and so are values that themselves contain '=',
                // because they split into three or more parts.
                if (pair.Length != 2) continue;

                var key = pair[0].Trim();
                var value = pair[1].Trim();

                // When a key repeats, the later line wins. When no RS line is present, Success
                // stays false.
                switch (key)
                {
                    case "RS":
                        // Only the exact text "00" succeeds; "0" or " 00" after Trim differ only
                        // in the first case, which fails.
                        if (value == "00")
                        {
                            result.Success = true;
                            result.Message = null;
                        }
                        else
                        {
                            result.Success = false;
                            result.Message = MapError(value, lang);
                        }
                        break;
                    case "TR": result.TrackingId = value; break;     // STAN
                    case "PN": result.CardNumber = value; break;
                    case "TM": result.TerminalId = value; break;
                    case "RN": result.Reference = value; break;      // RRN
                    case "TI":                                       // date-time
                        // A value such as "A-B" sets Date to A and Time to B. A value with two or
                        // more dashes sets neither field.
                        if (value.Contains("-"))
                        {
                            var parts = value.Split('-');
                            if (parts.Length == 2) { result.Date = parts[0]; result.Time = parts[1]; }
                        }
                        break;
                    case "SR": result.SerialNo = value; break;
                }
            }
            return result;
        }

        public static string MapError(string code, string lang)
        {
            // Unrecognised codes, including the empty string, fall through to TransactionInvalid.
            switch (code)
            {
                case "50": return PosStrings.Get(PosMsg.FailureToCommunicate, lang);
                case "51": return PosStrings.Get(PosMsg.InsufficientInventory, lang);
                case "54": return PosStrings.Get(PosMsg.CardExpired, lang);
                case "55": return PosStrings.Get(PosMsg.CardPasswordWrong, lang);
                case "56": return PosStrings.Get(PosMsg.CardInvalid, lang);
                case "57": return PosStrings.Get(PosMsg.UnauthorizedTransaction, lang);
                case "58": return PosStrings.Get(PosMsg.TerminalNotAuthorized, lang);
                case "61": return PosStrings.Get(PosMsg.AmountOverLimit, lang);
                case "65": return PosStrings.Get(PosMsg.PasswordEntriesExceeded, lang);
                case "99": return PosStrings.Get(PosMsg.CancelRequest, lang);
                default: return PosStrings.Get(PosMsg.TransactionInvalid, lang);
            }
        }
    }
}
