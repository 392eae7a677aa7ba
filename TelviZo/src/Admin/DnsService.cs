/*
 * Validates one or two IPv4 addresses and finds every up, non-loopback adapter. It then runs
 * elevated netsh per adapter to set the primary server and the optional secondary, and collects
 * into a DnsResult the adapters whose calls did not exit 0. A declined elevation prompt comes back
 * from AdminTool as Win32Exception 1223 and yields a cancelled result. Flush runs ipconfig
 * /flushdns without elevation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelviZo.Logging;

namespace TelviZo.Admin
{
    /// <summary>The outcome of setting the DNS servers.</summary>
    public sealed class DnsResult
    {
        public bool ok { get; set; }
        public bool cancelled { get; set; }
        public string message { get; set; }
        public string[] adapters { get; set; }
    }

    /// <summary>Sets the DNS servers of the active adapters with netsh, and flushes the DNS cache.</summary>
    public sealed class DnsService
    {
        private const int ErrorCancelled = 1223; // the elevation prompt was declined

        private readonly ILog _log;
        private readonly string _netshPath;
        private readonly string _ipconfigPath;

        public DnsService(ILog log, string netshPath, string ipconfigPath)
        {
            _log = log;
            _netshPath = netshPath;
            _ipconfigPath = ipconfigPath;
        }

        public DnsResult Apply(string dns1, string dns2)
        {
            // dns2 is optional: null or empty skips it, but any other text must pass IsIPv4 like
            // dns1.
            if (!IsIPv4(dns1) || (!string.IsNullOrEmpty(dns2) && !IsIPv4(dns2)))
                return new DnsResult { message = "Invalid DNS address", adapters = new string[0] };

            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.Name)
                .ToArray();
            if (adapters.Length == 0)
                return new DnsResult { message = "No active network adapter", adapters = adapters };

            var failed = new List<string>();
            try
            {
                foreach (var name in adapters)
                {
                    // The secondary is added only after the primary succeeded, so one failing
                    // netsh call marks the adapter failed without trying the second.
                    bool ok = Netsh($"interface ip set dns name=\"{name}\" static {dns1} primary") == 0;
                    if (ok && !string.IsNullOrEmpty(dns2))
                        ok = Netsh($"interface ip add dns name=\"{name}\" {dns2} index=2") == 0;
                    if (!ok) failed.Add(name);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                _log?.Warn("DNS change cancelled at the elevation prompt.");
                // Adapters handled before the declined call keep their new servers.
                return new DnsResult { cancelled = true, message = "Cancelled", adapters = adapters };
            }
            catch (Exception ex)
            {
                _log?.Error("DNS change failed", ex);
                // Any other failure also stops the loop at that adapter.
                return new DnsResult { message = ex.Message, adapters = adapters };
            }

            // ok is true only when every adapter took every server it was asked for.
            return new DnsResult
            {
                ok = failed.Count == 0,
                message = failed.Count == 0 ? "DNS set" : "DNS not set on " + string.Join(", ", failed),
                adapters = adapters
            };
        }

        public bool Flush()
        {
            try { return AdminTool.Run(_ipconfigPath, "ipconfig", "/flushdns", _log) == 0; }
            catch (Exception ex)
            {
                _log?.Error("ipconfig /flushdns failed", ex);
                return false;
            }
        }

        private int Netsh(string arguments) => AdminTool.Run(_netshPath, "netsh", arguments, _log, elevate: true);

        private static bool IsIPv4(string s)
        {
            return !string.IsNullOrWhiteSpace(s) && IPAddress.TryParse(s.Trim(), out var ip)
                   && ip.AddressFamily == AddressFamily.InterNetwork && s.Trim().Count(c => c == '.') == 3;
        }
    }
}
