/*
 * Declares stdcall entry points into TechnoCaller.dll. A caller polls GetNewAnswer for the type of
 * the next pending event, then calls the matching Get* function. That function fills its ref
 * shorts and byte buffers with the event's device, line and data.
 */
using System.Runtime.InteropServices;

namespace TelviZo.Drivers
{
    /// <summary>
    /// P/Invoke bindings to the TechnoCaller 3.5 DLL. GetNewAnswer returns the type of the next
    /// pending event (0 = none); the Get* call for that type then hands back its device, line and data.
    /// </summary>
    internal static class TechnoInterop
    {
        /// <summary>
        /// Loaded by file name through the normal DLL search, on the first call to any of these.
        /// </summary>
        private const string DllPath = "TechnoCaller.dll";

        /// <summary>
        /// A return of 0 means no event is pending; the DLL fills the data buffer, whose size the
        /// caller sets.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern short GetNewAnswer(byte[] data);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetAnswer(ref short device, ref short line);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetCallerID(ref short device, ref short line, byte[] callerId);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetHockOn(ref short device, ref short line, ref short reason);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetHockOff(ref short device, ref short line);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetDialNumber2(ref short device, ref short line, ref short number);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetRing(ref short device, ref short line, ref short count);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetLineDisconnect(ref short device, ref short line);

        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetMissedCall(ref short device, ref short line, ref short count);

        /// <summary>
        /// Reports the device number with its model and version, not a line.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetDeviceConnect(ref short device, ref short model, ref short version);

        /// <summary>
        /// Only the device number is filled.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetDeviceDisConnect(ref short device);
    }
}
