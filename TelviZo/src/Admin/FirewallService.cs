/*
 * Builds netsh advfirewall command lines that add an allow rule for a local port or delete rules
 * by name, and reports success as exit code 0.
 */
using System;
using TelviZo.Logging;

namespace TelviZo.Admin
{
    /// <summary>Adds and deletes Windows Firewall rules through netsh advfirewall.</summary>
    public sealed class FirewallService
    {
        private readonly ILog _log;
        private readonly string _netshPath;

        public FirewallService(ILog log, string netshPath)
        {
            _log = log;
            _netshPath = netshPath;
        }

        /// <summary>
        /// protocol and direction go to netsh unchecked, as its protocol= and dir= values.
        /// </summary>
        public bool OpenPort(string ruleName, int port, string protocol, string direction)
        {
            return Netsh($"advfirewall firewall add rule name=\"{ruleName}\" dir={direction} action=allow " +
                         $"protocol={protocol} localport={port}");
        }

        public bool RemoveRule(string ruleName)
        {
            return Netsh($"advfirewall firewall delete rule name=\"{ruleName}\"");
        }

        private bool Netsh(string arguments)
        {
            // Runs without elevation, unlike DnsService; a start failure is logged and reported as
            // false.
            try { return AdminTool.Run(_netshPath, "netsh", arguments, _log) == 0; }
            catch (Exception ex)
            {
                _log?.Error("netsh " + arguments + " failed", ex);
                return false;
            }
        }
    }
}
