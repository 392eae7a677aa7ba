/*
 * Drives a caller-ID device through native Cidr calls on a dedicated STA thread, turns its raw
 * line events into CallerId events with a PosCallerIdStateMachine, and publishes them to a
 * CallerIdService. Start waits for that thread to query the device and register the callback. Only
 * then does it install this object as the service's recording control and start a two-second sweep
 * timer. Device callbacks and timer ticks both start or stop per-line recordings before
 * publishing. Dispose stops the timer and quits the thread's message loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using TelviZo.CallerId;
using TelviZo.Logging;

namespace TelviZo.Drivers
{
    /// <summary>
    /// CallerID driver for the POS device's phone lines, via the CIDR DLL.
    /// </summary>
    /// <remarks>
    /// The DLL is driven from a background STA thread with its own message
    /// pump, which also receives the DLL's event callbacks.
    /// </remarks>
    public sealed class PosCallerIdDriver : IRecordingControl, IDisposable
    {
        readonly CallerIdService _svc;
        readonly ILog? _log;
        readonly PosCallerIdStateMachine _sm;
        readonly string _recordingPath;
        System.Threading.Timer? _sweep;
        Thread? _pump;
        uint _pumpThreadId;  // Win32 ID of the pump thread; 0 until pump is up
        /// <summary>
        /// Set by the pump thread only after the callback is registered. It is volatile because
        /// Start reads it from another thread after the wait.
        /// </summary>
        volatile bool _started;
        /// <summary>
        /// Last line count seen. The pump thread and the sweep both update it, and TrackLineCount
        /// compares against it to find lines that appeared or vanished.
        /// </summary>
        int _knownLines;
        bool _disposed;
        // Keeps the Cidr.Callback delegate from being GC'd while the DLL holds the
        // native function pointer.
        static Cidr.Callback? _callbackPin;
        /// <summary>
        /// Maps a line number to the file being recorded on it, from CallStart until that call or
        /// line ends.
        /// </summary>
        readonly Dictionary<int, string> _recordingByLine = new Dictionary<int, string>();
        bool _autoRecord = true;

        public PosCallerIdDriver(CallerIdService svc, ILog? log, string cityCode, string recordingPath)
        {
            _svc = svc;
            _log = log;
            _sm = new PosCallerIdStateMachine(cityCode);
            _recordingPath = recordingPath;
        }

        /// <summary>
        /// Returns false when the thread gives no signal within ten seconds or device setup failed.
        /// In both cases no timer is created and the service is not given this instance.
        /// </summary>
        public bool Start()
        {
            // The DLL is driven from an STA thread that we own.
            using var registered = new ManualResetEventSlim(initialState: false);
            _pump = new Thread(() => PumpThread(registered))
            {
                IsBackground = true,
                Name = "poscid-pump",
            };
            _pump.SetApartmentState(ApartmentState.STA);
            _pump.Start();
            if (!registered.Wait(10_000))
            {
                _log?.Warn("POS CallerID: driver thread did not register in time.", null);
                return false;
            }
            // PumpThread sets the event in its finally block even after a failure, so _started is
            // what separates success from failure here.
            if (!_started) return false;
            _svc.RecordingControl = this;
            _sweep = new System.Threading.Timer(_ => SafeSweep(), null, 2000, 2000);
            return true;
        }

        /// <summary>
        /// Signals registered when setup ends, whether it succeeded, returned early or threw. Only
        /// on success does it then block in the message loop until Dispose quits it.
        /// </summary>
        void PumpThread(ManualResetEventSlim registered)
        {
            try
            {
                // Kept so that Dispose can post a quit to this thread's message loop.
                _pumpThreadId = MessagePump.GetCurrentThreadId();

                // Query the device and register the callback on this STA thread,
                // before any event can arrive.
                if (!Cidr.CIDR_GetInfo(out string device, out int lines))
                {
                    _log?.Info($"POS CallerID: CIDR_Info unusable. Raw: {Truncate(Cidr.CIDR_InfoStr())}");
                    return;
                }
                _callbackPin = OnEvent;
                GC.KeepAlive(_callbackPin);
                Cidr.CIDR_RegisterEvent(_callbackPin, 5);
                _knownLines = lines;
                // Publishes the state machine's reaction to the initial line count, as if the
                // device had sent a system message.
                foreach (CallerId.CallerId e in _sm.HandleSystemMessage(lines, DateTime.Now))
                    _svc.Publish(e, CallerIdSource.PosDevice);
                _started = true;
                _log?.Info($"POS CallerID started ({device}, {lines} lines"
                         + (lines == 0 ? " — the DLL needs ~10s to enumerate; watching)." : ")."));
            }
            catch (Exception ex)
            {
                _log?.Warn("POS CallerID: driver thread failed to start", ex);
                return;   // finally still releases Start()'s wait
            }
            finally { try { registered.Set(); } catch { /* disposed in timeout race */ } }

            // Only run the message pump while the device is actually up.
            if (_started) MessagePump.Run();
        }

        /// <summary>
        /// Flattens line breaks into " / " and caps the text at 300 characters plus an ellipsis.
        /// Null or empty input gives "&lt;empty&gt;".
        /// </summary>
        static string Truncate(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "<empty>";
            s = s.Replace("\r\n", " / ").Replace("\n", " / ").Trim();
            return s.Length <= 300 ? s : s.Substring(0, 300) + "…";
        }

        void OnEvent(int line, string msg)
        {
            if (_disposed) return;
            try
            {
                var list = line == 0 ? RefreshLines() : _sm.Handle(line, msg, DateTime.Now);
                foreach (CallerId.CallerId e in list)
                {
                    HandleRecording(e);
                    _svc.Publish(e, CallerIdSource.PosDevice);
                }
            }
            catch (Exception ex) { _log?.Error("POS CallerID OnEvent", ex); }
        }

        IList<CallerId.CallerId> RefreshLines()
        {
            Cidr.CIDR_GetInfo(out _, out int lines);
            _knownLines = lines;
            return _sm.HandleSystemMessage(lines, DateTime.Now);
        }

        /// <summary>
        /// Runs on a timer thread every two seconds. A failure is logged, and the next tick runs as
        /// usual.
        /// </summary>
        void SafeSweep()
        {
            if (_disposed) return;
            try
            {
                TrackLineCount();
                foreach (CallerId.CallerId e in _sm.CheckRingTimeouts(DateTime.Now))
                    _svc.Publish(e, CallerIdSource.PosDevice);
            }
            catch (Exception ex) { _log?.Error("POS CallerID sweep", ex); }
        }

        void TrackLineCount()
        {
            // A failed query leaves _knownLines unchanged, so the change is picked up on a later
            // tick.
            if (!Cidr.CIDR_GetInfo(out _, out int current)) return;
            if (current == _knownLines) return;
            int previous = _knownLines;
            _knownLines = current;
            if (current > previous)
            {
                for (int line = previous + 1; line <= current; line++)
                {
                    var e = new CallerId.CallerId
                    {
                        timestamp = DateTime.Now,
                        device_id = 1,
                        line_id = line,
                        event_type = CallerIdEventType.LineConnected,
                    };
                    _svc.Publish(e, CallerIdSource.PosDevice);
                }
                _log?.Info($"POS CallerID: {current} line(s) detected.");
            }
            else
            {
                for (int line = previous; line > current; line--)
                {
                    var e = new CallerId.CallerId
                    {
                        timestamp = DateTime.Now,
                        device_id = 1,
                        line_id = line,
                        event_type = CallerIdEventType.LineDisconnected,
                    };
                    // A recording on a line that is gone is stopped and reported on this event.
                    HandleRecording(e);
                    _svc.Publish(e, CallerIdSource.PosDevice);
                }
                _log?.Warn($"POS CallerID: line count dropped {previous} → {current} (device unplugged?).", null);
            }
        }

        /// <summary>mp3 recording name: yyyy-MM-dd-HH-mm-ss_LineN.mp3
        /// (date in the fa-IR culture).</summary>
        internal static string RecordingFileName(DateTime timestamp, int line)
        {
            // The date parts are formatted with this culture's calendar, so the year and month in
            // the name need not match the Gregorian ones for the same instant.
            var culture = new CultureInfo("fa-IR");
            return timestamp.ToString("yyyy-MM-dd-HH-mm-ss", culture)
                 + "_Line" + line.ToString() + ".mp3";
        }

        /// <summary>
        /// On CallStart it stores a path for the line and passes it to CIDR_SaveLine. On CallEnd,
        /// CidEnd or LineDisconnected it calls CIDR_SaveLine with empty strings and attaches the
        /// stored path to the ending event. A second CallStart on the same line overwrites the
        /// stored path. An end event on a line with no stored path does nothing.
        /// </summary>
        void HandleRecording(CallerId.CallerId ev)
        {
            if (!_autoRecord) return;
            try
            {
                if (ev.event_type == CallerIdEventType.CallStart)
                {
                    // The file name uses the current time, not the event's timestamp.
                    string file = Path.Combine(_recordingPath, RecordingFileName(DateTime.Now, ev.line_id));
                    Directory.CreateDirectory(_recordingPath);
                    _recordingByLine[ev.line_id] = file;
                    Cidr.CIDR_SaveLine(ev.line_id, file, "");
                }
                else if (ev.event_type == CallerIdEventType.CallEnd
                      || ev.event_type == CallerIdEventType.CidEnd
                      || ev.event_type == CallerIdEventType.LineDisconnected)
                {
                    if (_recordingByLine.TryGetValue(ev.line_id, out string? file))
                    {
                        _recordingByLine.Remove(ev.line_id);
                        Cidr.CIDR_SaveLine(ev.line_id, "", "");
                        ev.recording_file = file;
                    }
                }
            }
            catch (Exception ex) { _log?.Error("POS CallerID recording", ex); }
        }

        /// <summary>
        /// Returns true when CIDR_PlayLine returns nonzero. Exceptions are logged and reported as
        /// false.
        /// </summary>
        public bool Play(int line)
        {
            try { return Cidr.CIDR_PlayLine(line) != 0; }
            catch (Exception ex) { _log?.Error("POS CallerID play", ex); return false; }
        }
        public void Stop()
        {
            try { Cidr.CIDR_PlayLine(0); } catch { /* best-effort */ }
        }

        /// <summary>
        /// Sets _disposed first, so callbacks and sweep ticks that start afterwards return at once.
        /// The timer is stopped before it is disposed.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            try { _sweep?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); _sweep?.Dispose(); } catch { /* best-effort */ }
            MessagePump.Quit(_pumpThreadId);
        }
    }
}
