/*
 * Exposes caller-ID functions over HTTP: a device list, a Server-Sent Events stream, recording
 * play and stop, and a test ring that publishes a synthetic incoming call. The stream handler
 * subscribes to CallerIdService and drains that subscription's queue for as long as the connection
 * lasts. The recording routes answer 501 whenever the service has no RecordingControl.
 */
using System.Text;
using TelviZo.CallerId;
using TelviZo.Http;

namespace TelviZo.Endpoints
{
    public sealed class RecordingRequest
    {
        public int lineId { get; set; }
    }

    public sealed class TestRingRequest
    {
        public int deviceId { get; set; }
        public int lineId   { get; set; }
    }

    public static class CallerIdEndpoints
    {
        public static void Map(Router router, CallerIdService svc)
        {
            router.Get("/callerid/devices", ctx =>
                ctx.Json(new { devices = svc.GetDevices() }));

            // This handler writes the response itself instead of using ctx.Json, because Json sets
            // a fixed ContentLength64 and closes the stream after one write; SendChunked allows an
            // open-ended body.
            router.Get("/callerid/stream", async ctx =>
            {
                var resp = ctx.Response;
                resp.StatusCode = 200;
                resp.ContentType = "text/event-stream";
                resp.Headers["Cache-Control"] = "no-cache";
                resp.SendChunked = true;

                using (var sub = svc.Subscribe())
                {
                    try
                    {
                        // A line starting with ':' is an SSE comment that clients ignore, but
                        // writing and flushing it sends the headers, so the client sees the stream
                        // open at once.
                        var hello = Encoding.UTF8.GetBytes(": connected\n\n");
                        await resp.OutputStream.WriteAsync(hello, 0, hello.Length).ConfigureAwait(false);
                        await resp.OutputStream.FlushAsync().ConfigureAwait(false);

                        // GetConsumingEnumerable blocks until an item arrives and ends only when
                        // the queue is marked complete. A client disconnect surfaces as a failed
                        // write, which the catch below absorbs, leaving the loop and disposing the
                        // subscription.
                        foreach (var ev in sub.Queue.GetConsumingEnumerable())
                        {
                            // Each event becomes one SSE frame: an "event:" line named from
                            // event_type, a "data:" line holding the whole object as JSON, and a
                            // blank line that ends the frame.
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(ev);
                            var chunk = Encoding.UTF8.GetBytes(
                                                "event: " + ev.event_type + "\n" +
                                                "data: " + json + "\n\n");
                            await resp.OutputStream.WriteAsync(chunk, 0, chunk.Length).ConfigureAwait(false);
                            await resp.OutputStream.FlushAsync().ConfigureAwait(false);
                        }
                    }
                    catch { /* client disconnected */ }
                    finally
                    {
                        // The close is guarded because the stream may already be broken by the
                        // disconnect.
                        try { resp.OutputStream.Close(); } catch { }
                    }
                }
            });

            router.Post("/callerid/recording/play", ctx =>
            {
                var req = ctx.ReadJson<RecordingRequest>();
                if (svc.RecordingControl == null)
                    return ctx.Json(new { ok = false, error = "Recording not available" }, 501);
                var ok = svc.RecordingControl.Play(req?.lineId ?? 0);
                return ctx.Json(new { ok = ok });
            });

            router.Post("/callerid/recording/stop", ctx =>
            {
                if (svc.RecordingControl == null)
                    return ctx.Json(new { ok = false, error = "Recording not available" }, 501);
                svc.RecordingControl.Stop();
                return ctx.Json(new { ok = true });
            });

            router.Post("/callerid/test-ring", ctx =>
            {
                var req = ctx.ReadJson<TestRingRequest>() ?? new TestRingRequest { deviceId = 1, lineId = 1 };
                // The event uses a fixed placeholder number and local time, and is published with
                // the TechnoCaller source.
                svc.Publish(new CallerId.CallerId
                {
                    device_id  = req.deviceId == 0 ? 1 : req.deviceId,
                    line_id    = req.lineId   == 0 ? 1 : req.lineId,
                    event_type = CallerIdEventType.CallerIdReceived,
                    tel_status = "RINGING",
                    phone_number = "00000000000",
                    log_type   = CallLogType.Incoming,
                    timestamp  = System.DateTime.Now
                }, CallerIdSource.TechnoCaller);
                return ctx.Json(new { ok = true });
            });
        }
    }
}
