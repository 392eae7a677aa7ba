using System;
using System.Threading;
using TelviZo.Admin;
using TelviZo.CallerId;
using TelviZo.Endpoints;
using TelviZo.Http;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Services;

namespace TelviZo
{
    /// <summary>Options parsed from the command line (or the config file) by the console host.</summary>
    public sealed class BridgeOptions
    {
        public int Port { get; set; } = 38765;
        public string Token { get; set; }
        public int ParentPid { get; set; }
        public string Version { get; set; } = "1.0.0";
        public string Lang { get; set; } = "fa";
        public string LogDir { get; set; }
        public bool Debug { get; set; }
    }

    /// <summary>
    /// The bridge host: owns the HTTP listener, the parent watchdog, and the endpoint routes
    /// (health, POS, caller-ID, admin, network and printer). The POS and caller-ID services
    /// are passed in already wired by the console host.
    /// When the parent process exits, the watchdog ends the bridge process.
    /// </summary>
    public sealed class BridgeHost : IDisposable
    {
        private readonly BridgeOptions _opts;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly BridgeServer _server;
        private readonly WatchdogService _watchdog;

        public ILog Log { get; }
        public Router Router { get; }
        public IHealthInfo Health { get; }
        public PosService Pos { get; }
        public CallerIdService CallerId { get; }

        /// <summary>Extra route registration hook the console host can use (e.g. log-stream endpoints).</summary>
        public Action<Router> ConfigureRoutes { get; set; }

        public BridgeHost(BridgeOptions opts, ILog log = null, PosService pos = null,
                          CallerIdService callerId = null, FirewallService firewall = null,
                          CertificateService certs = null, IHealthInfo health = null,
                          DnsService dns = null)
        {
            _opts = opts;
            Log = log ?? new FileLogger(opts.LogDir ?? "logs", opts.Debug, 30);
            Pos = pos;
            CallerId = callerId;
            // Health comes from the POS service when one is passed, because a non-null pos is cast
            // to IHealthInfo and wins over any explicit health argument.
            Health = (IHealthInfo)pos ?? health ?? new EmptyHealthInfo();

            Router = new Router();
            // The server is built with the same Router the endpoint maps fill below, so routes
            // added after construction are still served.
            _server = new BridgeServer(opts.Port, opts.Token, Router, Log);
            _watchdog = new WatchdogService(Log);

            // Health endpoint is cheap and always available.
            HealthEndpoints.Map(Router, Health, DateTime.UtcNow, opts.Version);

            // POS and caller-ID routes exist only when their services were passed in; admin,
            // network and printer routes are always mapped with default services.
            if (pos != null) PosEndpoints.Map(Router, pos, Log);
            if (callerId != null) CallerIdEndpoints.Map(Router, callerId);

            AdminEndpoints.Map(Router, firewall ?? new FirewallService(Log, null), certs ?? new CertificateService(Log), Log);
            NetworkEndpoints.Map(Router, dns ?? new DnsService(Log, null, null), Log);
            PrinterEndpoints.Map(Router, Log);
        }

        /// <summary>Start the HTTP listener and the parent watchdog.</summary>
        public void Start()
        {
            // The route hook runs before the listener starts, so routes it adds are in place for
            // the first request.
            ConfigureRoutes?.Invoke(Router);
            _server.Start();
            // When the parent is gone the watchdog ends the whole process with exit code 0 rather
            // than calling Stop, so Dispose does not run on that path.
            _watchdog.Watch(_opts.ParentPid, () =>
            {
                Environment.Exit(0);
            }, 3000, _cts.Token);
            Log.Info($"TelviZo v{_opts.Version} started (pid={System.Diagnostics.Process.GetCurrentProcess().Id}, parent={_opts.ParentPid}).");
        }

        public void Stop()
        {
            // Cancelling first stops the watchdog loop before the listener goes down.
            _cts.Cancel();
            _server.Stop();
        }

        /// <summary>
        /// Read from the server rather than the options, so the value reflects what the server
        /// holds.
        /// </summary>
        public int Port => _server.Port;

        // Dispose the server and the cancellation source so a normal shutdown releases the port.
        public void Dispose()
        {
            // Stop runs first so the watchdog is cancelled before the token source it watches is
            // disposed.
            Stop();
            _server.Dispose();
            _cts.Dispose();
        }
    }
}

namespace TelviZo.Services
{
    /// <summary>Default, no-arg health info.</summary>
    public sealed class EmptyHealthInfo : IHealthInfo
    {
        /// <summary>
        /// One shared empty array serves both lists, so callers always get an empty list and never
        /// null.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<string> None = new string[0];
        public System.Collections.Generic.IReadOnlyList<string> LoadedDrivers => None;
        public System.Collections.Generic.IReadOnlyList<string> FailedDrivers => None;
    }
}
