/*
 * Converts between hex text and byte arrays, and formats characters and bytes with a format string
 * looked up through LabelResolver. HexToBytes reads two hex digits per byte. BytesToHex looks up
 * each output digit by nibble, BytesToFormattedHex formats each whole byte, and ToCharCodeString
 * formats each character's numeric code.
 */
using System;
using System.Text;
using Resources;

namespace HexCodec
{
    class HexConverter
    {
        public static byte[] HexToBytes(string s)
        {
            // Length is halved with integer division, so an odd trailing digit is never read:
            // "ABC" gives one byte.
            byte[] bytes = new byte[s.Length / 2];
            int bPos = 0;
            int nPos = 0;

            if (s.Length == 0)
                return (null);

            while (nPos < bytes.Length * 2)
            {
                int nn;

                if ((s[nPos] >= '0') && (s[nPos] <= '9')) nn = (s[nPos] - '0');
                else if ((s[nPos] >= 'A') && (s[nPos] <= 'F')) nn = (s[nPos] - 'A' + 10);
                else if ((s[nPos] >= 'a') && (s[nPos] <= 'f')) nn = (s[nPos] - 'a' + 10);
                else return (null);

                // Even positions start a byte with the digit in the high nibble, and odd positions
                // add the low nibble: "1F" gives 0x10, then 0x10 + 15 = 0x1F.
                if ((bPos & 1) != 0)
                    bytes[bPos >> 1] += (byte)nn;
                else
                    bytes[bPos >> 1] = (byte)(nn << 4);

                ++nPos;
                ++bPos;
            }
            bPos >>= 1;

            return (bytes);
        }

        public static string BytesToHex(byte[] bArray)
        {
            int len = bArray.Length;
            string hexVals = LabelResolver.GetString(1080);
            string retStr = "";

            for (int i = 0; i < len; i++)
            {
                // The high and then the low nibble, each 0 to 15, index the looked-up string, so
                // it must hold at least 16 characters.
                retStr += hexVals[bArray[i] >> 4];
                retStr += hexVals[bArray[i] & 0x0F];
            }
            return retStr;
        }

        public static string ToCharCodeString(string hexSTR)
        {
            string result = "";
            foreach (char c in hexSTR)
            {
                int tmp = c;
                result += String.Format(LabelResolver.GetString(1116), Convert.ToUInt32(tmp.ToString()));
            }
            return result;
        }

        /// <summary>
        /// Convierte un arreglo de bytes a su representación hexadecimal
        /// </summary>
        /// <param name="ba">arreglo de bytes</param>
        /// <returns>cadena que representa los bytes en hexa</returns>
        public static string BytesToFormattedHex(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat(LabelResolver.GetString(1116), b);
            return hex.ToString();
        }

    }
}
