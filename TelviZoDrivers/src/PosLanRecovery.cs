using System;
using System.Reflection;
using System.Threading;
using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Reflection helpers over PosInterface.dll's SendInfo: releasing its
    /// LAN reply listener and clearing a leftover result.
    /// </summary>
    internal static class PosLanRecovery
    {
        const BindingFlags InstanceAny = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static int _shapeWarned;

        /// <summary>
        /// Stop the LAN reply listener (SendInfo.STerminal) by calling its
        /// StopListening().
        /// </summary>
        public static bool ReleaseListener(object sendInfo, ILog? log, string who)
        {
            if (sendInfo == null) return false;
            try
            {
                FieldInfo? f = sendInfo.GetType().GetField("STerminal", InstanceAny);
                if (f == null)
                {
                    WarnShapeOnce(log, who + ": SendInfo.STerminal not found — PosInterface.dll changed shape; LAN listener may leak.");
                    return false;
                }
                object? st = f.GetValue(sendInfo);
                // A null STerminal means there is no listener to stop, which returns false without
                // a warning.
                if (st == null) return false;                       // nothing listening — no-op
                // Looks only for a parameterless overload.
                MethodInfo? m = st.GetType().GetMethod("StopListening", InstanceAny, null, Type.EmptyTypes, null);
                if (m == null)
                {
                    WarnShapeOnce(log, who + ": StopListening() not found on " + st.GetType().FullName + "; LAN listener may leak.");
                    return false;
                }
                m.Invoke(st, null);
                log?.Debug(who + ": LAN reply listener released.");
                return true;
            }
            catch (Exception ex)
            {
                log?.Warn(who + ": releasing the LAN reply listener failed (non-fatal)", ex.GetBaseException());
                return false;
            }
        }

        /// <summary>
        /// Clear the static SendInfo.FinalResult so a stale result is not
        /// returned as the next transaction's reply.
        /// </summary>
        /// <returns>The result object that was there, or null if nothing was.</returns>
        public static object? ClearFinalResult(object? sendInfo, ILog? log, string who)
        {
            if (sendInfo == null) return null;
            try
            {
                // FinalResult is static, so the instance is used only to find its type. The value
                // is read and written with a null target.
                FieldInfo? f = sendInfo.GetType().GetField("FinalResult", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null)
                {
                    WarnShapeOnce(log, who + ": SendInfo.FinalResult not found — PosInterface.dll changed shape; a stale result can no longer be cleared.");
                    return null;
                }
                object? stale = f.GetValue(null);
                // Written only when non-null, so clearing an empty slot does not write the field.
                if (stale != null) f.SetValue(null, null);
                return stale;
            }
            catch (Exception ex)
            {
                log?.Warn(who + ": clearing the leftover AP result failed (non-fatal)", ex.GetBaseException());
                return null;
            }
        }

        static void WarnShapeOnce(ILog? log, string message)
        {
            if (Interlocked.Exchange(ref _shapeWarned, 1) == 0)
                log?.Warn(message, null);
        }
    }
}
