using System;
using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Recovery operations on the SEP network session of a <c>pec.pcpos.PcPosFactory</c>.
    ///
    /// When the reader stops responding, the payment DLL's SEP session can be left dangling.
    /// Closing the channel's socket and stopping the SEP timers frees the reader for the next charge.
    /// Every member reflects into SSP1126.PcPos.dll rather than binding to it, so the build never
    /// depends on the DLL's exact shape. The private fields/properties/methods touched:
    ///   PcPosFactory : _network (field)
    ///   SepNetwork   : Channel (prop), SepTimer (field), AckNakTimer (field), SSPMsgState (prop),
    ///                  SSPPosResult (field)
    ///   BaseChannel  : isConnected(), closeSocket()
    ///   timers       : UnSetTimer()
    /// </summary>
    internal static class SepRecovery
    {
        /// <summary>
        /// DeclaredOnly keeps each lookup to the one type it is given; the Find* loops below climb
        /// the base types themselves, so the nearest declaration of a name wins.
        /// </summary>
        private const System.Reflection.BindingFlags InstanceAny =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;

        /// <summary>
        /// Set to 1 by the first shape warning and never reset, so a changed DLL logs one warning
        /// per process, not one per probe.
        /// </summary>
        private static int _shapeWarned;

        /// <summary>
        /// The factory's SEP channel status: <c>true</c>/<c>false</c> when the session exposes one
        /// (BaseChannel.isConnected()), or <c>null</c> when unreachable.
        /// </summary>
        public static bool? IsConnected(object factory, ILog log)
        {
            // Probe failures are reported as null, never thrown, so a caller can tell "unknown"
            // apart from a real disconnected state.
            try
            {
                var channel = Channel(factory, log);
                if (channel == null) return null;

                var isConnected = FindMethod(channel.GetType(), "isConnected");
                if (isConnected == null) { WarnShapeOnce(log, "BaseChannel.isConnected() not found"); return null; }

                // A result that is not a boolean also comes back as null rather than as a cast
                // exception.
                return isConnected.Invoke(channel, null) as bool?;
            }
            catch (Exception ex)
            {
                // Logged at Debug only, because a failed probe is an expected outcome and the
                // caller gets null.
                if (log != null) log.Debug("SEP: isConnected probe failed: " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Whether the session's <c>SSPPosResult</c> field is set. <c>null</c> when unreachable.
        /// </summary>
        public static bool? FailedBeforeSend(object factory, ILog log)
        {
            try
            {
                var network = Network(factory, log);
                if (network == null) return null;

                var field = FindField(network.GetType(), "SSPPosResult");
                if (field == null) { WarnShapeOnce(log, "PcPos.SSPPosResult not found"); return null; }

                // Only null versus non-null is checked; the field's value itself is never read.
                return field.GetValue(network) != null;
            }
            catch (Exception ex)
            {
                if (log != null) log.Debug("SEP: SSPPosResult probe failed: " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Closes the shared session TCP socket, stops the two SEP timers and resets
        /// <c>SSPMsgState</c> to <c>Start</c>. Timer and state failures are logged and ignored.
        /// </summary>
        public static bool DropConnection(object factory, ILog log, string who)
        {
            try
            {
                var network = Network(factory, log);
                if (network == null) return false;

                // A missing Channel property returns false without a shape warning, unlike the
                // same lookup in Channel().
                var channel = FindProperty(network.GetType(), "Channel")?.GetValue(network);
                if (channel == null) return false;

                var close = FindMethod(channel.GetType(), "closeSocket");
                if (close == null) { WarnShapeOnce(log, "BaseChannel.closeSocket() not found"); return false; }

                // The socket is closed before the timers are stopped. If this call throws, the
                // outer catch returns false and the timers and state stay as they were.
                close.Invoke(channel, null);

                // Each timer is stopped in its own try, so a failure on one still lets the other
                // stop. A timer field that is null, or one without UnSetTimer, is skipped without
                // notice.
                foreach (var timerName in new[] { "SepTimer", "AckNakTimer" })
                {
                    try
                    {
                        var timer = FindField(network.GetType(), timerName)?.GetValue(network);
                        if (timer != null)
                            FindMethod(timer.GetType(), "UnSetTimer")?.Invoke(timer, null);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log.Debug(who + ": " + timerName + ".UnSetTimer failed: " + ex.GetBaseException().Message);
                    }
                }

                // The state reset is best effort. If it fails, the call still counts as
                // successful, because the socket is already closed.
                try
                {
                    var stateProp = FindProperty(network.GetType(), "SSPMsgState");
                    // Enum.Parse throws when the enum has no "Start" member. The catch below logs
                    // that at Debug, and the method goes on to return true.
                    if (stateProp != null && stateProp.PropertyType.IsEnum)
                        stateProp.SetValue(network, Enum.Parse(stateProp.PropertyType, "Start"));
                }
                catch (Exception ex)
                {
                    if (log != null) log.Debug(who + ": SSPMsgState reset failed: " + ex.GetBaseException().Message);
                }

                if (log != null) log.Info(who + ": dangling SEP connection closed; the reader is free for the next charge.");

                // true means closeSocket ran. It does not mean the timers stopped or the state was
                // reset.
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection puts
                // around the DLL's own exception.
                if (log != null) log.Warn(who + ": closing the dangling SEP connection failed (non-fatal)", ex.GetBaseException());
                return false;
            }
        }

        // The factory's SEP network session — a private instance field.
        private static object Network(object factory, ILog log)
        {
            // A null factory gives null without a shape warning, so one missing instance does not
            // use up the single warning.
            if (factory == null) return null;
            var field = FindField(factory.GetType(), "_network");
            if (field == null) { WarnShapeOnce(log, "PcPosFactory._network not found"); return null; }
            return field.GetValue(factory);
        }

        // SepNetwork.Channel — the shared SEP TCP session (BaseChannel).
        private static object Channel(object factory, ILog log)
        {
            var network = Network(factory, log);
            if (network == null) return null;
            var prop = FindProperty(network.GetType(), "Channel");
            if (prop == null) { WarnShapeOnce(log, "PcPos.Channel not found"); return null; }
            return prop.GetValue(network);
        }

        // Members are private on these classes but inherited from base classes, which Type.GetField
        // does not walk — hence the explicit base-class loop.
        private static System.Reflection.FieldInfo FindField(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, InstanceAny);
                if (f != null) return f;
            }
            return null;
        }

        private static System.Reflection.PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, InstanceAny);
                if (p != null) return p;
            }
            return null;
        }

        private static System.Reflection.MethodInfo FindMethod(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                // Only overloads with no parameters match, because Invoke is always called with
                // null arguments.
                var m = t.GetMethod(name, InstanceAny, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        private static void WarnShapeOnce(ILog log, string what)
        {
            // Exchange makes the once-only check atomic across threads. With a null log the flag
            // is still set, so the warning is used up without being logged.
            if (System.Threading.Interlocked.Exchange(ref _shapeWarned, 1) == 0 && log != null)
                log.Warn("SEP: " + what + " — SSP1126.PcPos.dll changed shape; a dangling connection can no longer be closed by hand (the factory is replaced instead).");
        }
    }
}
