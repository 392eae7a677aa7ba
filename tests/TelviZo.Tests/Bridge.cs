/*
 * Starts a real BridgeHost on a loopback port, over a PosService built from the driver factories a
 * test passes (none by default) and a CallerIdService. It gives the tests blocking HTTP helpers
 * that send the token header. A reply body is parsed as a JObject when it starts with "{", and
 * otherwise is wrapped under "text". Dispose releases the client, then the host, then the POS
 * service.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using TelviZo;
using TelviZo.CallerId;
using TelviZo.Logging;
using TelviZo.Pos;

namespace TelviZo.Tests
{
    /// <summary>A BridgeHost on a free port, with a token, and an HTTP client that sends it.</summary>
    public sealed class Bridge : IDisposable
    {
        public const string Token = "test-token";
        public readonly BridgeHost Host;
        public readonly HttpClient Http;
        public readonly CallerIdService CallerId = new CallerIdService();
        public readonly PosService Pos;

        public Bridge(Dictionary<string, Func<IPosDriver>> factories = null, int timeoutSeconds = PosService.InternalTimeoutSeconds)
        {
            var log = new FileLogger(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telvizo-test-logs"), true);
            Pos = new PosService(factories ?? new Dictionary<string, Func<IPosDriver>>(), log, timeoutSeconds, "en");
            Host = new BridgeHost(new BridgeOptions { Port = FreePort(), Token = Token }, log, Pos, CallerId);
            Host.Start();
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Host.Port}/"), Timeout = TimeSpan.FromSeconds(120) };
            Http.DefaultRequestHeaders.Add("X-Bridge-Token", Token);
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused loopback port, then releases it for the host to
        /// bind.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A string body is sent as it is, so "" gives an empty JSON body. Any other object is
        /// serialized with Json.NET, and a null body sends no content at all.
        /// </summary>
        public (int Status, JObject Body) Send(string method, string path, object body = null)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null)
                req.Content = new StringContent(body as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var resp = Http.SendAsync(req).Result)
            {
                var text = resp.Content.ReadAsStringAsync().Result;
                return ((int)resp.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["text"] = text });
            }
        }

        public (int Status, JObject Body) Get(string path) => Send("GET", path);
        /// <summary>
        /// Post turns a null body into "", so every POST carries an empty body with a JSON content
        /// type, while Get sends none.
        /// </summary>
        public (int Status, JObject Body) Post(string path, object body = null) => Send("POST", path, body ?? "");

        public void Dispose()
        {
            Http.Dispose();
            Host.Dispose();
            Pos.Dispose();
        }
    }
}
