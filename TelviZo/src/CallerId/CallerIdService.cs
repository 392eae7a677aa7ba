/*
 * Publish updates the device table and snapshots the subscriptions under one lock, then offers the
 * event to each snapshotted queue outside the lock. Subscribe adds a queue. Disposing a
 * subscription removes it and completes its queue, so a reader's loop over it ends. GetDevices
 * hands out copies of the tracked devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TelviZo.CallerId
{
    /// <summary>
    /// Fans caller-ID events out to every open stream and keeps the list of devices seen,
    /// from the device and line events that the drivers publish.
    /// </summary>
    public sealed class CallerIdService
    {
        private readonly object _gate = new object();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<string, CallerIdDevice> _devices = new Dictionary<string, CallerIdDevice>();

        /// <summary>Set by the driver that can play recordings (the POS caller-ID device).</summary>
        public IRecordingControl RecordingControl { get; set; }

        public void Publish(CallerId ev, CallerIdSource source)
        {
            Subscription[] live;
            lock (_gate)
            {
                Track(ev, source);
                live = _subscriptions.ToArray();
            }
            // Offering outside the lock means a subscription disposed after the snapshot can still
            // be offered to; Offer swallows that.
            foreach (var sub in live)
                sub.Offer(ev);
        }

        public Subscription Subscribe()
        {
            var sub = new Subscription(this);
            lock (_gate) _subscriptions.Add(sub);
            return sub;
        }

        public CallerIdDevice[] GetDevices()
        {
            // Copies each device with its lines sorted, so callers never see later Track changes.
            lock (_gate)
                return _devices.Values.Select(d => new CallerIdDevice
                {
                    deviceId = d.deviceId,
                    lines = d.lines.OrderBy(l => l).ToArray(),
                    connected = d.connected,
                    type = d.type
                }).ToArray();
        }

        private void Track(CallerId ev, CallerIdSource source)
        {
            // Keyed by source and id, so device 1 from TechnoCaller and device 1 from PosDevice
            // are two entries, e.g. "PosDevice:1".
            string key = source + ":" + ev.device_id;
            if (!_devices.TryGetValue(key, out var device))
            {
                device = new CallerIdDevice { deviceId = ev.device_id, lines = new int[0], type = source.ToString() };
                _devices[key] = device;
            }
            // Rebuilding through a set drops duplicate line ids.
            var lines = new HashSet<int>(device.lines);
            switch (ev.event_type)
            {
                case CallerIdEventType.DeviceDisconnect:
                    device.connected = false;
                    lines.Clear();
                    break;
                case CallerIdEventType.LineDisconnected:
                    // Only that line goes; connected is left as it was.
                    lines.Remove(ev.line_id);
                    break;
                default:
                    device.connected = true;
                    if (ev.line_id > 0) lines.Add(ev.line_id);
                    break;
            }
            device.lines = lines.ToArray();
        }

        private void Remove(Subscription sub)
        {
            lock (_gate) _subscriptions.Remove(sub);
        }

        /// <summary>One open stream: its events queue up until the stream takes them.</summary>
        public sealed class Subscription : IDisposable
        {
            private readonly CallerIdService _owner;

            internal Subscription(CallerIdService owner) { _owner = owner; }

            public BlockingCollection<CallerId> Queue { get; } = new BlockingCollection<CallerId>();

            internal void Offer(CallerId ev)
            {
                // After CompleteAdding, TryAdd throws InvalidOperationException, which is dropped
                // here.
                try { Queue.TryAdd(ev); }
                catch (InvalidOperationException) { /* completed: the stream has ended */ }
            }

            public void Dispose()
            {
                // Removed first, so later Publish snapshots leave it out before its queue is
                // closed.
                _owner.Remove(this);
                Queue.CompleteAdding();
            }
        }
    }
}
