/*
 * Serves HTTP on the loopback address with HttpListener. Start arms one asynchronous accept;
 * OnContext re-arms it for the next request, then hands the current one to HandleAsync.
 * HandleAsync checks the token header, looks the route up in the Router and runs it inside a
 * catch-all. RequestContext wraps each request, caches its body and writes the single response.
 * Stop clears _running first, so accept callbacks that complete after shutdown exit quietly.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TelviZo.Http
{
    /// <summary>
    /// Minimal HttpListener-based server. No external web framework, so the Bridge
    /// stays a small self-contained service. Routes are dispatched via the Router.
    /// </summary>
    public sealed class BridgeServer : IDisposable
    {
        public const string TokenHeader = "X-Bridge-Token";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Router       _router;
        private readonly string       _token;
        private readonly Logging.ILog _log;
        private readonly int          _port;
        /// <summary>
        /// Marked volatile because accept callbacks on pool threads read it while Stop writes it
        /// from another thread.
        /// </summary>
        private volatile bool         _running;

        public int Port => _port;

        public BridgeServer(int port, string token, Router router, Logging.ILog log)
        {
            _port   = port;
            _token  = token;
            _router = router;
            _log    = log;
            // Only the loopback address is registered as a prefix, so this listener does not
            // accept requests through other network interfaces.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _running = true;
            _log.Info($"Bridge HTTP server listening on http://127.0.0.1:{_port}/ " +
                      $"(auth={(string.IsNullOrEmpty(_token) ? "off" : "on")})");
            // Exactly one accept is pending at a time; each OnContext call queues the next one.
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult ar)
        {
            // After Stop, the pending accept still completes through this callback; returning here
            // avoids touching a stopped listener.
            if (!_running) return;

            HttpListenerContext ctx;
            try { ctx = _listener.EndGetContext(ar); }
            catch (Exception ex)
            {
                // An EndGetContext failure during shutdown is expected and is only logged while
                // still running.
                if (_running) _log.Warn("EndGetContext failed", ex);
                return;
            }

            // Re-arm the listener before handling, so concurrent requests aren't blocked.
            try { _listener.BeginGetContext(OnContext, null); }
            catch (Exception ex) { if (_running) _log.Warn("BeginGetContext failed", ex); }

            // Exceptions are already caught inside HandleAsync.
            _ = HandleAsync(ctx);
        }

        private async Task HandleAsync(HttpListenerContext rawCtx)
        {
            var ctx = new RequestContext(rawCtx);
            try
            {
                // Authorization runs before routing, so with a wrong token even unknown paths
                // answer 401 rather than 404.
                if (!IsAuthorized(rawCtx))
                {
                    _log.Warn($"401 unauthorized {ctx.Method} {ctx.Path}", null);
                    await ctx.Json(new { ok = false, error = "Unauthorized" }, 401).ConfigureAwait(false);
                    return;
                }

                // The lookup normalizes method case, path case and a trailing slash, so "post
                // /POS/init/" finds the "/pos/init" route.
                if (_router.TryGet(ctx.Method, ctx.Path, out var handler))
                {
                    await handler(ctx).ConfigureAwait(false);
                }
                else
                {
                    await ctx.Json(new { ok = false, error = "Not found" }, 404).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Unhandled error on {ctx.Method} {ctx.Path}", ex);
                try { await ctx.Json(new { ok = false, error = "Internal error" }, 500).ConfigureAwait(false); }
                // The response already began or the client is gone: abort it, so its connection is released.
                catch { try { rawCtx.Response.Abort(); } catch { } }
            }
        }

        private bool IsAuthorized(HttpListenerContext ctx)
        {
            // An empty or null token turns authentication off, and every request passes.
            if (string.IsNullOrEmpty(_token)) return true;

            var header = ctx.Request.Headers[TokenHeader];
            if (string.IsNullOrEmpty(header)) return false;
            // The comparison is ordinal and case-sensitive, so the header must match the token
            // exactly.
            return string.Equals(header, _token, StringComparison.Ordinal);
        }

        public void Stop()
        {
            // _running is cleared before stopping, so the accept that Stop aborts is neither
            // logged nor re-armed.
            _running = false;
            try { _listener.Stop(); } catch { }
        }

        public void Dispose()
        {
            Stop();
            // Close runs after Stop, and both are guarded so Dispose does not throw after an
            // earlier Stop.
            try { _listener.Close(); } catch { }
        }
    }

    /// <summary>Wraps HttpListener request/response with convenience helpers.</summary>
    public sealed class RequestContext
    {
        private readonly HttpListenerContext _ctx;
        /// <summary>
        /// The request stream can be read only once, so the first ReadBody stores its text here and
        /// later calls reuse it; "" marks a request with no body.
        /// </summary>
        private string _bodyCache;

        public RequestContext(HttpListenerContext ctx) { _ctx = ctx; }

        public string Method => _ctx.Request.HttpMethod;
        public string Path   => _ctx.Request.Url.AbsolutePath;
        public System.Collections.Specialized.NameValueCollection Query   => _ctx.Request.QueryString;
        public System.Collections.Specialized.NameValueCollection Headers => _ctx.Request.Headers;
        public HttpListenerRequest Request  => _ctx.Request;
        public HttpListenerResponse Response => _ctx.Response;

        public string Header(string name) => _ctx.Request.Headers[name];

        public string ReadBody()
        {
            if (_bodyCache != null) return _bodyCache;
            if (!_ctx.Request.HasEntityBody) { _bodyCache = ""; return _bodyCache; }
            using (var reader = new StreamReader(_ctx.Request.InputStream, BodyEncoding(_ctx.Request)))
                _bodyCache = reader.ReadToEnd();
            return _bodyCache;
        }

        private static Encoding BodyEncoding(HttpListenerRequest req)
        {
            var ct = req.ContentType;
            if (string.IsNullOrEmpty(ct)) return Encoding.UTF8;
            var idx = ct.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return Encoding.UTF8;
            // The charset value is cut at the next ';' and stripped of spaces and quotes, so
            // 'application/json; charset="utf-8"' yields utf-8. Unknown names fall back to UTF-8.
            var name = ct.Substring(idx + "charset=".Length).Split(';')[0].Trim().Trim('"');
            try { return Encoding.GetEncoding(name); } catch { return Encoding.UTF8; }
        }

        public T ReadJson<T>()
        {
            var raw = ReadBody();
            // A missing or whitespace-only body yields default(T), null for the DTO classes, which
            // the endpoints treat as a missing body. Malformed JSON throws from DeserializeObject
            // and ends as a 500 in HandleAsync.
            if (string.IsNullOrWhiteSpace(raw)) return default(T);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(raw);
        }

        public Task Json(object payload, int statusCode = 200)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            return WriteText(json, statusCode, "application/json; charset=utf-8");
        }

        public Task Text(string text, int statusCode = 200)
            => WriteText(text, statusCode, "text/plain; charset=utf-8");

        public async Task WriteText(string text, int statusCode, string contentType)
        {
            // Content length comes from the UTF-8 byte count, not the character count, so
            // non-ASCII text is not truncated. Null text sends an empty body.
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            _ctx.Response.StatusCode     = statusCode;
            _ctx.Response.ContentType    = contentType;
            _ctx.Response.ContentLength64 = bytes.Length;
            await _ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            // Closing the output stream completes the response, so a context can send exactly one
            // Json or Text reply.
            _ctx.Response.OutputStream.Close();
        }
    }
}
