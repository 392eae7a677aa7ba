/*
 * Declares Unicode P/Invoke entry points into POS_CIDR.dll and wraps the info call to read a
 * device description and line count from it. CIDR_InfoStr fetches the raw wide string and
 * CIDR_GetInfo parses it. IsDeviceConnected treats a parsed count above zero as a connected
 * device.
 */
using System;
using System.Runtime.InteropServices;

namespace TelviZo.Drivers
{
    // P/Invoke bindings for POS_CIDR.dll.
    internal static class Cidr
    {
        private const string DllPath = "POS_CIDR.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void Callback(int line, [MarshalAs(UnmanagedType.LPWStr)] string msg);

        [DllImport(DllPath, CharSet = CharSet.Unicode)]
        public static extern int CIDR_RegisterEvent(MulticastDelegate funcPtr, int mask);

        [DllImport(DllPath, CharSet = CharSet.Unicode)]
        public static extern int CIDR_SaveLine(
            int line,
            [MarshalAs(UnmanagedType.LPWStr)] string fileName,
            [MarshalAs(UnmanagedType.LPWStr)] string param);

        [DllImport(DllPath, CharSet = CharSet.Unicode)]
        public static extern int CIDR_PlayLine(int line);

        // Returns a pointer to a wide string; read it with PtrToStringUni.
        [DllImport(DllPath, CharSet = CharSet.Unicode)]
        private static extern IntPtr CIDR_Info();

        public static string CIDR_InfoStr()
        {
            // Any failure, such as the DLL not loading, yields an empty string instead of an
            // exception.
            try { return Marshal.PtrToStringUni(CIDR_Info()); }
            catch { return ""; }
        }

        public static bool CIDR_GetInfo(out string dllInfo, out int lines)
        {
            dllInfo = "";
            lines = 0;
            try
            {
                string s = CIDR_InfoStr();
                if (string.IsNullOrEmpty(s)) return false;
                // The text needs at least four CRLF-separated lines. The first line, which must
                // contain POS, is kept as dllInfo. The count is the text after the first colon in
                // the third line, so a third line of Lines: 4 gives 4.
                string[] splt = s.Split(new[] { "\r\n" }, StringSplitOptions.None);
                if (splt.Length > 3 && splt[0].Contains("POS") && splt[2].Contains(":"))
                {
                    dllInfo = splt[0];
                    int idx = splt[2].IndexOf(":");
                    lines = Convert.ToInt16(splt[2].Substring(idx + 1).Trim());
                    return true;
                }
            }
            catch { }
            // Malformed text ends here as false with lines left at 0. This includes a non-numeric
            // count, which makes Convert.ToInt16 throw.
            return false;
        }

        public static bool IsDeviceConnected()
        {
            try
            {
                int n;
                string info;
                return CIDR_GetInfo(out info, out n) && n > 0;
            }
            catch { return false; }
        }
    }
}
