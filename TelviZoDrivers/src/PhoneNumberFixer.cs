using System.Linq;

namespace TelviZo.Drivers
{
    /// <summary>The caller's number as the till should see it.</summary>
    public static class PhoneNumberFixer
    {
        /// <summary>
        /// Digits only. A mobile number that lost its leading 0 (10 digits from 9) gets it back; a
        /// local number (7 or 8 digits, no leading 0) gets the city code in front; others stay as
        /// they are.
        /// </summary>
        public static string Fix(string raw, string cityCode)
        {
            string digits = new string((raw ?? "").Where(c => c >= '0' && c <= '9').ToArray());
            if (digits.Length == 10 && digits[0] == '9') return "0" + digits;
            if ((digits.Length == 7 || digits.Length == 8) && digits[0] != '0' && !string.IsNullOrEmpty(cityCode))
                return cityCode + digits;
            return digits;
        }
    }
}
