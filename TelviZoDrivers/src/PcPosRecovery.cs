/*
 * Reads the private client field of a PCPOS instance by reflection, either to tell whether it
 * still holds a TcpClient or to close that client. Both helpers look the field up again on every
 * call. A null instance, a missing field or a reflection failure returns a fixed default instead
 * of throwing. A missing field is reported at most once, through a flag the two helpers share.
 */
using System;
using System.Reflection;
using System.Threading;
using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Reflection helpers over the PCPOS DLL's private <c>client</c> field,
    /// shared by the PCPOS-based drivers.
    /// </summary>
    internal static class PcPosRecovery
    {
        /// <summary>
        /// Includes non-public members so that the private client field can be found.
        /// </summary>
        const BindingFlags InstanceAny = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static int _shapeWarned;

        /// <summary>
        /// Returns true for a null instance, a missing field or any failure. It returns false only
        /// when the field can be read and holds something other than a TcpClient, null included.
        /// </summary>
        public static bool HasTransport(object pcpos, ILog? log, string who)
        {
            if (pcpos == null) return true;
            try
            {
                FieldInfo? f = pcpos.GetType().GetField("client", InstanceAny);
                if (f == null)
                {
                    WarnShapeOnce(log, who + ": PCPOS.client not found — pec.pcpos.dll changed shape; a busy reader can no longer be named as such.");
                    return true;
                }
                return f.GetValue(pcpos) is System.Net.Sockets.TcpClient;
            }
            catch (Exception ex)
            {
                log?.Warn(who + ": reading the PCPOS transport failed (non-fatal)", ex.GetBaseException());
                return true; // assume delivered: the busy path stays safe
            }
        }

        /// <summary>
        /// Close the abandoned connection a PCPOS instance still holds.
        /// </summary>
        public static bool CloseTransport(object pcpos, ILog? log, string who)
        {
            if (pcpos == null) return false;
            try
            {
                FieldInfo? f = pcpos.GetType().GetField("client", InstanceAny);
                if (f == null)
                {
                    WarnShapeOnce(log, who + ": PCPOS.client not found — pec.pcpos.dll changed shape; an abandoned connection can no longer be closed.");
                    return false;
                }
                // Returns false when there is no TcpClient, so true means a connection was
                // actually closed here.
                if (!(f.GetValue(pcpos) is System.Net.Sockets.TcpClient c)) return false;
                try { c.Close(); } catch { /* already closed is success */ }
                log?.Info(who + ": abandoned reader connection closed (parity with sendToLan's own client.Close()).");
                return true;
            }
            catch (Exception ex)
            {
                log?.Warn(who + ": closing the abandoned PCPOS transport failed (non-fatal)", ex.GetBaseException());
                return false;
            }
        }

        static void WarnShapeOnce(ILog? log, string message)
        {
            // Exchange returns the previous value, so only the first caller of either helper sees
            // 0 and logs. The flag is not reset afterwards.
            if (Interlocked.Exchange(ref _shapeWarned, 1) == 0)
                log?.Warn(message, null);
        }
    }
}
