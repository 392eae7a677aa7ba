using System;
using System.Globalization;
using System.Threading;

namespace TelviZo.Pos
{
    /// <summary>
    /// Disposes a POS driver gate only when it is proven idle, so a gate still held by a
    /// running device operation is kept. A <see cref="ObjectDisposedException"/> from a
    /// racing dispose counts as already gone.
    /// </summary>
    public static class PosDriverLock
    {
        /// <summary>Dispose <paramref name="gate"/> iff it proves IDLE via a zero-timeout try-wait; otherwise report false so the caller keeps covering the live operation. A null gate reports true (nothing to keep); a disposed one reports true too.</summary>
        /// <param name="gate">The driver gate to inspect; null means there is no gate to act on.</param>
        /// <returns>True when the gate was disposed or is effectively gone; false when the gate is busy/held and was left in place.</returns>
        public static bool DisposeIfIdle(SemaphoreSlim gate)
        {
            // Null counts as already gone, so the caller has nothing to keep.
            if (gate == null) return true;
            try
            {
                // A zero timeout never blocks; a false result means someone holds the gate, so it
                // is left for the live operation.
                if (!gate.Wait(0)) return false; // busy: keep
                // The slot taken by the probe is kept while disposing, so no operation can take the
                // gate in between and then find it disposed under its own Release.
                gate.Dispose(); // idle, proven by the try-wait above
                return true;
            }
            catch (ObjectDisposedException)
            {
                return true; // already disposed: nothing to keep
            }
        }
    }

    /// <summary>Formatting and parsing helpers for POS terminals.</summary>
    public static class PosHelpers
    {
        /// <summary>Strips leading zeros by parsing as an integer; an unparseable value passes through unchanged.</summary>
        public static string DeleteZeroAtFirst(string val)
        {
            // A value beyond the int range or with a sign or spaces parses as such or not at all,
            // e.g. "00123" gives "123" while "99999999999" passes through unchanged.
            if (int.TryParse(val, out var x))
                return x.ToString();
            return val; // unchanged when unparseable
        }

        /// <summary>Culture-aware "n0" number grouping. Culture is injectable; the default,
        /// invariant, keeps grouping identical on every machine.</summary>
        /// <param name="number">The integer to group with thousands separators.</param>
        /// <param name="culture">The formatting culture; null uses <see cref="CultureInfo.InvariantCulture"/>.</param>
        /// <returns>The number as an "n0" string grouped per the supplied culture.</returns>
        public static string AddCommaToNumber(int number, CultureInfo culture = null)
        {
            return number.ToString("n0", culture ?? CultureInfo.InvariantCulture);
        }

        /// <summary>Formats a stamp DateTime with the given culture (invariant when null).
        /// A culture whose calendar cannot represent the value (ArgumentOutOfRangeException)
        /// is retried in InvariantCulture.</summary>
        /// <param name="dt">The DateTime to format.</param>
        /// <param name="format">The standard or custom date/time format string.</param>
        /// <param name="culture">The culture to format with; null falls back to <see cref="CultureInfo.InvariantCulture"/>.</param>
        /// <returns>The formatted date/time string.</returns>
        public static string FormatStamp(DateTime dt, string format, CultureInfo culture)
        {
            // A null culture means invariant; only an out-of-range calendar error is retried,
            // other format errors still throw.
            try { return dt.ToString(format, culture ?? CultureInfo.InvariantCulture); }
            catch (ArgumentOutOfRangeException)
            {
                return dt.ToString(format, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Parses a stamp back into a DateTime, preferring the given culture and falling
        /// back to InvariantCulture.
        /// </summary>
        /// <param name="value">The raw stamp text to parse.</param>
        /// <param name="format">The exact format string the value must match.</param>
        /// <param name="culture">The culture to prefer for parsing; Invariant is used as a fallback when this parse fails.</param>
        /// <param name="dt">Receives the parsed DateTime on success.</param>
        /// <param name="parsedWith">Receives the culture last tried (the preferred culture on success, otherwise Invariant).</param>
        /// <returns>True when the value parsed under either culture.</returns>
        public static bool TryParseStamp(string value, string format, CultureInfo culture,
                                         out DateTime dt, out CultureInfo parsedWith)
        {
            var device = culture ?? CultureInfo.InvariantCulture;
            if (DateTime.TryParseExact(value, format, device,
                    DateTimeStyles.None, out dt))
            {
                parsedWith = device;
                return true;
            }
            // On failure parsedWith is still set to invariant, so the caller cannot tell a failed
            // parse from its out value alone.
            parsedWith = CultureInfo.InvariantCulture;
            return DateTime.TryParseExact(value, format, parsedWith, DateTimeStyles.None, out dt);
        }

        /// <summary>Folds Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits to
        /// their ASCII '0'-'9' equivalents.</summary>
        /// <param name="value">The text whose digits to fold.</param>
        /// <returns>The value with those digits folded to ASCII.</returns>
        public static string NormalizeDigits(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                // Each range maps by offset, e.g. U+06F5 minus U+06F0 is 5, giving '5'.
                if (c >= '\u06F0' && c <= '\u06F9')       chars[i] = (char)('0' + (c - '\u06F0'));
                else if (c >= '\u0660' && c <= '\u0669')  chars[i] = (char)('0' + (c - '\u0660'));
            }
            return new string(chars);
        }

        /// <summary>Normalizes a terminal number to a pure ASCII digit string of at most 8
        /// characters. Persian / Arabic-Indic digits are folded to ASCII first, and separator
        /// characters are stripped. Returns the empty string for a null/empty/whitespace input
        /// or when nothing is left; returns <c>null</c> when the result is longer than 8
        /// characters or contains a non-digit. The caller treats null as a parse failure.
        /// </summary>
        /// <param name="raw">The raw terminal number text to normalize.</param>
        /// <returns>The normalized digit string, empty for blank input, or null when invalid.</returns>
        public static string NormalizeSepTerminalNumber(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var s = NormalizeDigits(raw.Trim());
            // Strip separator characters that may appear in human-entered terminal numbers.
            s = s.Replace(" ", "").Replace("-", "").Replace("_", "").Replace(".", "")
                 .Replace("\u200C", "") // zero-width non-joiner
                 .Replace("\u00A0", ""); // non-breaking space
            if (s.Length == 0) return string.Empty;
            // More than 8 characters is rejected with null, while blank input returns empty, so
            // callers must tell the two apart.
            if (s.Length > 8) return null;
            foreach (var c in s)
                if (c < '0' || c > '9') return null; // non-ascii-digit: fail-closed
            return s;
        }
    }

    /// <summary>Terminal configuration.</summary>
    public sealed class PosTerminalConfig
    {
        public int Id { get; set; }
        public string TerminalNumber { get; set; }
        public string SerialNumber { get; set; }
        public string MerchantCode { get; set; }
        // Network endpoint of the terminal.
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    /// <summary>Transaction request.</summary>
    public sealed class PosTransactionRequest
    {
        public int Amount { get; set; }
        public int OrderCode { get; set; }
    }
}
