using System;
using System.Text;

namespace PosInterface
{
    public class CsWindows1256Encoder
    {
        public static string encode(string text)
        {
            string result = "";
            String strText = text;

            Encoding enWindows1256 = Encoding.GetEncoding(1256);
            Encoding enUnicode = Encoding.Unicode;

            //   Convert   the   string   into   a   byte   []. 
            byte[] unicodeBytes = enUnicode.GetBytes(strText);

            //   Perform   the   conversion   from   one   encoding   to   the   other. 
            byte[] toBytes = Encoding.Convert(enUnicode, enWindows1256, unicodeBytes);

            // Each code-page byte becomes one char from 0 to 255, so the string carries the raw
            // Windows-1256 bytes rather than readable text.
            for (int i = 0; i < toBytes.Length; i++) result += ((char)toBytes[i]).ToString();

            return result;
        }
    }
}
