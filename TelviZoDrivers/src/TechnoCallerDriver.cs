/*
 * Polls a native caller-ID library on a one-shot 300 ms timer, turns each returned event code into
 * a CallerId record and publishes it through the shared service. OnElapsed reads the event type
 * and dispatches to one handler per code. Each handler pulls that event's details from the library
 * into the device and line passed by reference. Per-line caches carry the caller number and answer
 * time between events, so later ring, missed-call and hook-on events can reuse the number and
 * compute a duration. Repeated poll failures, or a USB device missing from several presence
 * checks, publish a disconnect for every tracked device and empty the set; Start must run before
 * any polling happens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Timers;

namespace TelviZo.Drivers
{
    using TelviZo.CallerId;

    /// <summary>
    /// Polls the TechnoCaller 3.5 native DLL via <c>GetNewAnswer</c> on a 300ms timer and publishes
    /// typed <see cref="CallerId"/> events. Per-(device,line) state (last phone number, answer time)
    /// correlates Ring → Answering → HookOn so HookOn can compute the call duration.
    /// </summary>
    public sealed class TechnoCallerDriver : IDisposable
    {
        // After this many consecutive poll exceptions, all connected devices are reported
        // as disconnected.
        private const int MaxDllFailuresBeforeClear = 10;

        // Unplug check cadence: the USB presence check runs only every PresenceCheckEveryTicks-th
        // poll tick; at 300 ms that is a ~2.1 s unplug-detection granularity.
        private const int PresenceCheckEveryTicks = 7;

        // Consecutive presence misses before declaring the device unplugged, so a single failed
        // registry read does not report a disconnect.
        private const int PresenceMissesBeforeClear = 3;

        private readonly CallerIdService _svc;
        private readonly Logging.ILog _log;
        private readonly string _cityCode;
        private readonly string[] _usbIds;
        /// <summary>
        /// Created only by Start and null until then; the finally block in OnElapsed restarts it
        /// only while it exists and the driver is not disposed.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Reset by every poll whose GetNewAnswer call returns and incremented by every caught
        /// exception, so ten failing polls in a row reach MaxDllFailuresBeforeClear.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// Counts polls for CheckUsbPresence and advances only while the presence watch is armed.
        /// </summary>
        private int _tick;
        private int _presenceMisses;
        /// <summary>
        /// Stays false until a device-connect event finds a configured USB id present; once true it
        /// is never reset, so later connects skip the lookup.
        /// </summary>
        private bool _presenceWatchable;
        private bool _disposed;

        // Buffers handed to the native DLL; reused across polls.
        private readonly byte[] _dataBuffer = new byte[300];
        /// <summary>
        /// Cleared before each caller-ID read so a shorter number cannot keep bytes left over from
        /// a longer earlier one.
        /// </summary>
        private readonly byte[] _callerIdBuffer = new byte[300];

        private readonly Dictionary<string, LineCache> _cache = new Dictionary<string, LineCache>();
        /// <summary>
        /// Every access takes a lock on the set itself.
        /// </summary>
        private readonly HashSet<short> _connectedDevices = new HashSet<short>();

        public TechnoCallerDriver(CallerIdService svc, Logging.ILog log, string cityCode, string[] usbIds = null)
        {
            _svc = svc;
            _log = log;
            // A null city code becomes empty so PhoneNumberFixer.Fix always receives a string.
            _cityCode = cityCode ?? "";
            // Without explicit ids, presence checks use the default id list.
            _usbIds = usbIds ?? UsbPresence.DefaultTechnoCallerIds;
        }

        public void Start()
        {
            // With AutoReset off the timer fires once; the finally block in OnElapsed restarts it
            // after each poll, so the next poll starts 300 ms after the previous one ends.
            _timer = new System.Timers.Timer(300) { AutoReset = false };
            _timer.Elapsed += OnElapsed;
            _timer.Start();
            _log?.Info("TechnoCaller polling started (300ms).");
        }

        private static string Key(short device, short line) => string.Format("{0}-{1}", device, line);

        /// <summary>
        /// Returns the line's cache, creating and storing an empty one on first lookup, so handlers
        /// can read Phone (null for a new entry) without a check.
        /// </summary>
        private LineCache Cache(short device, short line)
        {
            string key = Key(device, line);
            if (!_cache.TryGetValue(key, out var c))
            {
                c = new LineCache();
                _cache[key] = c;
            }
            return c;
        }

        /// <summary>
        /// Stamps local time and the ids; each handler fills in the event-specific fields.
        /// </summary>
        private CallerId New(short device, short line) => new CallerId
        {
            timestamp = DateTime.Now,
            device_id = device,
            line_id = line,
        };

        /// <summary>
        /// On .NET Framework this attribute pair lets the method catch corrupted-state exceptions
        /// such as an AccessViolationException from the native call; without it, those exceptions
        /// bypass the catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            // One-shot timer: it is restarted only after the poll returns, so polls never overlap.
            if (_disposed) return;
            try
            {
                short type = TechnoInterop.GetNewAnswer(_dataBuffer);
                // A returning call counts as success before any handler runs, so an exception
                // thrown later in a handler restarts the count at one.
                _consecutiveFailures = 0;

                // The presence check runs on every returned poll, including polls with no event,
                // so unplug detection does not depend on the library reporting anything.
                CheckUsbPresence();

                // A zero type publishes nothing, and the finally block still restarts the timer.
                if (type == 0) return;

                // Handlers see 1 and 1 if the library leaves the values unchanged;
                // DeviceDisconnect receives only the device, so its line stays 1.
                short device = 1, line = 1;
                CallerId published = null;

                switch (type)
                {
                    case 1: published = Answering(ref device, ref line); break;
                    case 2: published = CallerIdReceived(ref device, ref line); break;
                    case 3: published = HookOn(ref device, ref line); break;
                    case 4: published = HookOff(ref device, ref line); break;
                    case 5: published = Dialing(ref device, ref line); break;
                    case 6: published = Ringing(ref device, ref line); break;
                    case 7: published = LineDisconnect(ref device, ref line); break;
                    case 8: published = MissedCall(ref device, ref line); break;
                    case 9: published = DeviceConnect(ref device, ref line); break;
                    case 10: published = DeviceDisconnect(ref device); break;
                    case 20: published = LineConnect(ref device, ref line); break;
                    default: return; // unknown → drop
                }

                // Handlers return null when the library reports a device or line of zero or below.
                if (published != null)
                     _svc.Publish(published, CallerIdSource.TechnoCaller35);
            }
            catch (AccessViolationException ave)
            {
                // An access violation counts as a failure like any other, up to the same limit.
                _consecutiveFailures++;
                _log?.Warn($"TechnoCaller AccessViolation ({_consecutiveFailures})", ave);
                // Once ten failures in a row are reached, each further failure clears again, but
                // only while some device is tracked.
                if (_consecutiveFailures >= MaxDllFailuresBeforeClear && _connectedDevices.Count > 0)
                    ClearAllDevices();
            }
            catch (Exception ex)
            {
                _consecutiveFailures++;
                _log?.Warn($"TechnoCaller poll error ({_consecutiveFailures})", ex);
                if (_consecutiveFailures >= MaxDllFailuresBeforeClear && _connectedDevices.Count > 0)
                {
                    ClearAllDevices();
                }
            }
            finally
            {
                if (!_disposed && _timer != null)
                {
                    // A failing restart is swallowed, for example when Dispose has disposed the
                    // timer just after the check, and polling then stops.
                    try { _timer.Start(); } catch { }
                }
            }
        }

        // ----- event handlers -----

        private CallerId Answering(ref short device, ref short line)
        {
            TechnoInterop.GetAnswer(ref device, ref line);
            // Stored so HookOn can compute the call duration for this line.
            Cache(device, line).AnswerTime = DateTime.Now;
            var c = New(device, line);
            c.event_type = CallerIdEventType.Answering;
            c.tel_status = "ANSWERING";
            c.isAnswring = true;
            c.answerTime = DateTime.Now;
            return c;
        }

        private CallerId CallerIdReceived(ref short device, ref short line)
        {
            Array.Clear(_callerIdBuffer, 0, _callerIdBuffer.Length);
            TechnoInterop.GetCallerID(ref device, ref line, _callerIdBuffer);

            // Checked after the call because the library fills in device and line, and before the
            // buffer is decoded or the cache touched.
            if (device <= 0 || line <= 0) return null;

            // The number ends at the first zero byte; with no zero byte, all 300 bytes are
            // decoded.
            int terminator = Array.IndexOf(_callerIdBuffer, (byte)0);
            if (terminator == -1) terminator = _callerIdBuffer.Length;

            // On .NET Framework, Encoding.Default is the system's ANSI code page.
            string raw = Encoding.Default.GetString(_callerIdBuffer, 0, terminator);
            // The fixed number is cached and reused by later ring and missed-call events on the
            // same line until hook-on clears it.
            string fixedPhone = PhoneNumberFixer.Fix(raw, _cityCode);

            Cache(device, line).Phone = fixedPhone;

            var c = New(device, line);
            c.event_type = CallerIdEventType.Incoming;
            c.tel_status = "RINGING";
            c.phone_number = fixedPhone;
            c.log_type = CallLogType.Incoming;
            return c;
        }

        private CallerId HookOn(ref short device, ref short line)
        {
            short reason = -1;
            TechnoInterop.GetHockOn(ref device, ref line, ref reason);

            var cache = Cache(device, line);
            string phone = cache.Phone;
            int dur = 0;
            // A duration is computed only when an answering event was seen; an answer 65.7 seconds
            // earlier yields 65 because the cast truncates.
            bool wasAnswered = cache.AnswerTime.HasValue;
            if (wasAnswered)
            {
                dur = (int)(DateTime.Now - cache.AnswerTime.Value).TotalSeconds;
                // Clearing answer time and phone makes the next call on this line start fresh; an
                // unanswered call publishes duration 0.
                cache.AnswerTime = null;
            }
            cache.Phone = "";

            var c = New(device, line);
            c.event_type = CallerIdEventType.HookOn;
            c.phone_number = phone;
            c.duration_seconds = dur;
            c.tel_status = "HOLD_DOWN";
            // Only an answered call gets a log type here; otherwise log_type keeps its default.
            if (wasAnswered) c.log_type = CallLogType.Outgoing;
            return c;
        }

        private CallerId HookOff(ref short device, ref short line)
        {
            TechnoInterop.GetHockOff(ref device, ref line);
            var c = New(device, line);
            c.event_type = CallerIdEventType.HookOff;
            c.tel_status = "HOLD_UP";
            return c;
        }

        private CallerId Dialing(ref short device, ref short line)
        {
            short number = -1;
            TechnoInterop.GetDialNumber2(ref device, ref line, ref number);
            if (device <= 0 || line <= 0) return null;

            var c = New(device, line);
            c.event_type = CallerIdEventType.Dialing;
            // The dialed value arrives as a short and is published as decimal text, so 7 becomes
            // "7".
            c.dial_number = number.ToString();
            return c;
        }

        private CallerId Ringing(ref short device, ref short line)
        {
            short count = -1;
            TechnoInterop.GetRing(ref device, ref line, ref count);
            if (device <= 0 || line <= 0) return null;

            var c = New(device, line);
            c.event_type = CallerIdEventType.Ringing;
            c.tel_status = "RINGING";
            c.count_ring = count;
            // Null if no caller-ID has arrived for this line, or empty after a hook-on.
            c.phone_number = Cache(device, line).Phone;
            return c;
        }

        private CallerId LineDisconnect(ref short device, ref short line)
        {
            TechnoInterop.GetLineDisconnect(ref device, ref line);
            var c = New(device, line);
            c.event_type = CallerIdEventType.LineDisconnect;
            c.tel_status = "DISCONNECTED";
            c.line_status = false;
            return c;
        }

        private CallerId MissedCall(ref short device, ref short line)
        {
            short count = -1;
            TechnoInterop.GetMissedCall(ref device, ref line, ref count);
            if (device <= 0 || line <= 0) return null;

            var c = New(device, line);
            c.event_type = CallerIdEventType.MissedCall;
            c.tel_status = "NOT_ANSWER";
            c.phone_number = Cache(device, line).Phone;
            c.count_ring = count;
            c.log_type = CallLogType.NotAnswer;
            return c;
        }

        private CallerId DeviceConnect(ref short device, ref short line)
        {
            short model = -1;
            short version = -1;
            TechnoInterop.GetDeviceConnect(ref device, ref model, ref version);
            // The set ignores a duplicate connect for a device that is already tracked.
            lock (_connectedDevices) _connectedDevices.Add(device);
            // Every connect resets the miss counter, even when the watch is already armed.
            ArmPresenceWatch();
            var c = New(device, line);
            c.event_type = CallerIdEventType.DeviceConnect;
            return c;
        }

        /// <summary>
        /// Arms the unplug check on a connect, and warns when none of the configured USB ids
        /// is present (unplug detection then stays off for this session).
        /// </summary>
        private void ArmPresenceWatch()
        {
            _presenceMisses = 0;
            if (_presenceWatchable) return;
            // The USB lookup repeats on each connect only until it first succeeds.
            _presenceWatchable = UsbPresence.AnyPresent(_usbIds);
            if (_presenceWatchable)
            {
                _log?.Info("TechnoCaller: USB presence watch armed (" + string.Join(", ", _usbIds) + ").");
                return;
            }
            _log?.Warn(
                "TechnoCaller: device connected but no USB id matched [" + string.Join(", ", _usbIds)
                + "] — unplug detection disabled for this session. Present USB ids: "
                + string.Join(" | ", UsbPresence.PresentUsbIds()));
        }

        private void CheckUsbPresence()
        {
            if (!_presenceWatchable) return;
            // The tick resets only when it reaches the cadence, so checks run on every seventh
            // armed poll.
            if (++_tick < PresenceCheckEveryTicks) return;
            _tick = 0;
            lock (_connectedDevices)
            {
                // With no tracked device there is no lookup, though the tick has already been
                // reset.
                if (_connectedDevices.Count == 0) return;
            }
            if (UsbPresence.AnyPresent(_usbIds))
            {
                _presenceMisses = 0;
                return;
            }
            // Require consecutive misses so a single failed registry read cannot synthesize an
            // unplug.
            if (++_presenceMisses < PresenceMissesBeforeClear) return;
            // With misses on three consecutive checks (polls 7, 14 and 21, about 6.3 s), the clear
            // fires and counting restarts from zero.
            _presenceMisses = 0;
            _log?.Warn("TechnoCaller: device no longer present in the USB tree — reporting disconnect.");
            ClearAllDevices();
        }

        private CallerId DeviceDisconnect(ref short device)
        {
            TechnoInterop.GetDeviceDisConnect(ref device);
            // Removing a device that is not tracked has no effect.
            lock (_connectedDevices) _connectedDevices.Remove(device);
            var c = New(device, 1);
            c.event_type = CallerIdEventType.DeviceDisconnect;
            return c;
        }

        private CallerId LineConnect(ref short device, ref short line)
        {
            TechnoInterop.GetLineDisconnect(ref device, ref line);
            var c = New(device, line);
            c.event_type = CallerIdEventType.LineConnect;
            c.tel_status = "HOLD_DOWN";
            c.line_status = true;
            return c;
        }

        private void ClearAllDevices()
        {
            short[] snapshot;
            lock (_connectedDevices)
            {
                // The snapshot is taken and the set cleared under the lock; publishing happens
                // outside it, so service handlers never run while the lock is held.
                snapshot = new short[_connectedDevices.Count];
                _connectedDevices.CopyTo(snapshot);
                _connectedDevices.Clear();
            }
            foreach (var d in snapshot)
            {
                var c = New(d, 1);
                c.event_type = CallerIdEventType.DeviceDisconnect;
                _svc.Publish(c, CallerIdSource.TechnoCaller35);
            }
            _log?.Warn("TechnoCaller: all devices cleared (USB disconnected?).");
        }

        public void Dispose()
        {
            // The flag is set before stopping so an in-flight poll skips the restart in its
            // finally block.
            _disposed = true;
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
        }

        /// <summary>Per (device,line) correlation: last caller number + answer time.</summary>
        private sealed class LineCache
        {
            public string Phone;
            /// <summary>
            /// Null means no answering event has arrived since the last hook-on.
            /// </summary>
            public DateTime? AnswerTime;
        }
    }
}
