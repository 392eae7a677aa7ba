using System;
using System.Collections.Generic;
using TelviZo.CallerId;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Turns POS_CIDR.dll's line messages into caller-ID events, one state per phone line.
    /// The words the DLL sends for a line (the POS_CIDR stand-in sends the same):
    ///   RING          the line rang once more
    ///   CID=number    the caller's number
    ///   OFFHOOK       the handset was lifted (the call is answered)
    ///   ONHOOK        the handset was put down (the call is over)
    ///   CIDEND        the device closed the call record (the far end hung up)
    /// A line that stopped ringing without being answered becomes a missed call once
    /// RingTimeout has passed since its last ring.
    /// </summary>
    public sealed class PosCallerIdStateMachine
    {
        public const string Ring = "RING", CallerIdPrefix = "CID=", OffHook = "OFFHOOK", OnHook = "ONHOOK", CidEnd = "CIDEND";
        public static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(8);
        private const int DeviceId = 1;

        private readonly string _cityCode;
        private readonly object _gate = new object();
        private readonly Dictionary<int, Line> _lines = new Dictionary<int, Line>();
        private int _lineCount;

        public PosCallerIdStateMachine(string cityCode) { _cityCode = cityCode ?? ""; }

        private sealed class Line
        {
            public string Phone = "";
            public int Rings;
            public DateTime? LastRing;
            public DateTime? AnswerTime;

            /// <summary>A call that rang first came in; one that did not was dialled out.</summary>
            public CallLogType Direction => LastRing.HasValue ? CallLogType.Incoming : CallLogType.Outgoing;
        }

        /// <summary>The device now reports this many lines: the lines that came or went.</summary>
        public IList<CallerId.CallerId> HandleSystemMessage(int lines, DateTime now)
        {
            var events = new List<CallerId.CallerId>();
            lock (_gate)
            {
                for (int line = _lineCount + 1; line <= lines; line++)
                    events.Add(New(line, CallerIdEventType.LineConnected, now, e => e.line_status = true));
                for (int line = _lineCount; line > lines && line > 0; line--)
                {
                    _lines.Remove(line);
                    events.Add(New(line, CallerIdEventType.LineDisconnected, now, e => e.line_status = false));
                }
                _lineCount = Math.Max(lines, 0);
            }
            return events;
        }

        public IList<CallerId.CallerId> Handle(int line, string msg, DateTime now)
        {
            var events = new List<CallerId.CallerId>();
            msg = (msg ?? "").Trim();
            lock (_gate)
            {
                if (!_lines.TryGetValue(line, out var s)) _lines[line] = s = new Line();
                if (msg == Ring)
                {
                    s.Rings++;
                    s.LastRing = now;
                    events.Add(New(line, CallerIdEventType.Ringing, now, e =>
                    {
                        e.tel_status = "RINGING"; e.count_ring = s.Rings; e.phone_number = s.Phone; e.log_type = CallLogType.Incoming;
                    }));
                }
                else if (msg.StartsWith(CallerIdPrefix))
                {
                    s.Phone = PhoneNumberFixer.Fix(msg.Substring(CallerIdPrefix.Length), _cityCode);
                    s.LastRing = s.LastRing ?? now;
                    events.Add(New(line, CallerIdEventType.Incoming, now, e =>
                    {
                        e.tel_status = "RINGING"; e.phone_number = s.Phone; e.log_type = CallLogType.Incoming;
                    }));
                }
                else if (msg == OffHook)
                {
                    s.AnswerTime = now;
                    events.Add(New(line, CallerIdEventType.CallStart, now, e =>
                    {
                        e.tel_status = "ANSWERING"; e.isAnswring = true; e.answerTime = now; e.phone_number = s.Phone;
                        e.count_ring = s.Rings; e.log_type = s.Direction;
                    }));
                }
                else if (msg == CidEnd || (msg == OnHook && s.AnswerTime.HasValue))
                {
                    var ended = msg == OnHook ? CallerIdEventType.CallEnd : CallerIdEventType.CidEnd;
                    events.Add(New(line, ended, now, e =>
                    {
                        e.tel_status = "HOLD_DOWN"; e.phone_number = s.Phone; e.count_ring = s.Rings;
                        e.answerTime = s.AnswerTime;
                        e.duration_seconds = s.AnswerTime.HasValue ? (int)(now - s.AnswerTime.Value).TotalSeconds : 0;
                        e.log_type = s.AnswerTime.HasValue ? s.Direction : CallLogType.NotAnswer;
                    }));
                    _lines[line] = new Line();
                }
            }
            return events;
        }

        /// <summary>Lines that rang, were not answered, and have not rung for RingTimeout: missed calls.</summary>
        public IList<CallerId.CallerId> CheckRingTimeouts(DateTime now)
        {
            var events = new List<CallerId.CallerId>();
            lock (_gate)
            {
                foreach (var line in new List<int>(_lines.Keys))
                {
                    var s = _lines[line];
                    if (s.AnswerTime.HasValue || !s.LastRing.HasValue || now - s.LastRing.Value < RingTimeout) continue;
                    events.Add(New(line, CallerIdEventType.MissedCall, now, e =>
                    {
                        e.tel_status = "NOT_ANSWER"; e.phone_number = s.Phone; e.count_ring = s.Rings; e.log_type = CallLogType.NotAnswer;
                    }));
                    _lines[line] = new Line();
                }
            }
            return events;
        }

        private static CallerId.CallerId New(int line, CallerIdEventType type, DateTime now, Action<CallerId.CallerId> fill)
        {
            var e = new CallerId.CallerId { device_id = DeviceId, line_id = line, event_type = type, timestamp = now };
            fill(e);
            return e;
        }
    }
}
