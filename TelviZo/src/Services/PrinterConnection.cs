using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;
using TelviZo.CallerId;

namespace TelviZo.Services
{
    /// <summary>What the OS says a local printer port actually points at. Pure data, no I/O.</summary>
    public sealed class PrinterLink
    {
        public string PortName; // the raw port string
        public string Kind;     // network, usb, shared, parallel, serial, file, wsd, other
        public string Host;     // network: dotted-quad / hostname; shared: the print server
        public int    Port;     // network: the TCP port (9100 unless configured otherwise)
        public bool?  UsbPresent; // usb: is the port's device present right now? null = not usb
    }

    /// <summary>OS-level reachability of a printer, as probed from THIS machine.</summary>
    public sealed class PrinterProbe
    {
        public bool? TcpOk;    // network raw port answered
        public int?  TcpMs;    // ...and how fast
        public bool? PingOk;   // host answered ICMP
        public int?  PingMs;
    }

    /// <summary>
    /// Classifies a printer port and probes a network printer's raw port.
    ///
    /// A plain TCP connect to the printer's raw port (9100 by default) is tried first;
    /// when it does not answer, an ICMP ping is sent as well. Classification, in order:
    ///
    ///   \\server\share   → shared
    ///   USB... / DOT4... → usb   (+ does that port's device exist right now?)
    ///   LPT...           → parallel
    ///   COM...           → serial
    ///   FILE: / PORTPROMPT: / nul / XPSPort: → file
    ///   configured Standard TCP/IP port      → network
    ///   WSD-...          → wsd
    ///   "IP_192.168.1.50" or "192.168.1.50"  → network
    /// </summary>
    public static class PrinterConnection
    {
        /// <summary>The usual raw-printing port, used when the OS records no port for the printer.</summary>
        public const int DefaultRawPort = 9100;
        // The Standard TCP/IP port monitor's per-port configuration (HostName, IPAddress,
        // PortNumber).
        private const string TcpPortsKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\"
                                         + "Standard TCP/IP Port\\Ports";
        // USB monitor ports (USB001, …) keep no per-port device record; the USBPRINT
        // device enumeration names the printer itself, and its
        // Device Parameters\PortName is the printer's configured port.
        private const string UsbPrintEnumKey = "SYSTEM\\CurrentControlSet\\Enum\\USBPRINT";
        private const string UsbPrintEnumerator = "USBPRINT";

        /// <summary>
        /// Classifies a printer port. For a network port the host and port come from the
        /// Standard TCP/IP monitor's configuration when the OS records it, falling back to
        /// the usual raw port (9100) otherwise.
        /// </summary>
        public static PrinterLink Resolve(string portName)
        {
            // PortName keeps the caller's untrimmed text while matching below uses the trimmed
            // copy; blank input stays "other" with no host.
            var link = new PrinterLink { PortName = portName ?? "", Kind = "other" };
            var p = (portName ?? "").Trim();
            if (p.Length == 0) return link;

            PrinterLink configured;
            string rest;

            // The order of these checks is the classification order: a shared path or a USB, LPT,
            // COM or file port is settled before any registry lookup.
            if (p.StartsWith("\\\\", StringComparison.Ordinal))
            {
                link.Kind = "shared";
                // For "\\server\share" the leading backslashes are dropped, so the first segment
                // is the print server, e.g. "srv".
                var parts = p.TrimStart('\\').Split('\\');
                if (parts.Length > 0) link.Host = parts[0];
                return link;
            }
            if (Starts(p, "USB") || Starts(p, "DOT4"))
            {
                link.Kind = "usb";
                // Reads the registry on every call; null means presence could not be told, not
                // that the device is absent.
                link.UsbPresent = UsbPortPresent(p);
                return link;
            }
            if (Starts(p, "LPT")) { link.Kind = "parallel"; return link; }
            if (Starts(p, "COM")) { link.Kind = "serial"; return link; }
            if (Starts(p, "FILE:") || Starts(p, "PORTPROMPT:") || Starts(p, "XPSPort:") ||
                string.Equals(p, "nul", StringComparison.OrdinalIgnoreCase))
            { link.Kind = "file"; return link; }

            configured = ReadTcpPort(p);
            if (configured != null) return configured;

            // WSD ports are checked only after the TCP monitor lookup, so a WSD-named port
            // recorded there is still classed as network.
            if (Starts(p, "WSD-")) { link.Kind = "wsd"; return link; }

            rest = Starts(p, "IP_") ? p.Substring(3) : p;
            if (LooksLikeHost(rest))
            {
                link.Kind = "network";
                link.Host = rest;
                link.Port = DefaultRawPort;
            }
            return link;
        }

        /// <summary>
        /// Probes the printer's host from THIS machine, right now. For a network printer the
        /// raw <see cref="PrinterLink.Port"/> is connected first; when that succeeds the probe
        /// stops there. Otherwise (and for every other kind with a host) an ICMP ping is sent.
        /// </summary>
        public static async Task<PrinterProbe> Probe(PrinterLink link,
            int tcpTimeoutMs = 2000, int pingTimeoutMs = 1000)
        {
            var probe = new PrinterProbe();
            // With no host nothing is probed and every field stays null, which reads as "not
            // tested" rather than failed.
            if (link == null || string.IsNullOrWhiteSpace(link.Host)) return probe;

            // Only network links get a TCP attempt; shared and other kinds with a host go straight
            // to ping.
            if (link.Kind == "network" && link.Port > 0)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                probe.TcpOk = await TcpConnect(link.Host, link.Port, tcpTimeoutMs);
                sw.Stop();
                // A TCP success returns at once, so PingOk stays null; a TCP failure leaves TcpOk
                // false and falls through to the ping.
                if (probe.TcpOk == true) { probe.TcpMs = (int)sw.ElapsedMilliseconds; return probe; }
            }
            var pingSw = System.Diagnostics.Stopwatch.StartNew();
            probe.PingOk = await IcmpPing(link.Host, pingTimeoutMs);
            pingSw.Stop();
            // The elapsed time is recorded only on success, so a failed ping leaves PingMs null.
            if (probe.PingOk == true) probe.PingMs = (int)pingSw.ElapsedMilliseconds;
            return probe;
        }

        private static async Task<bool> TcpConnect(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    // ConnectAsync has no timeout of its own, so it races a delay; when the delay
                    // wins the socket is disposed and the pending connect is abandoned.
                    var winner = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                    if (winner != connect) return false;
                    // Awaiting the finished task rethrows a connect error, which the catch turns
                    // into false.
                    await connect; // surface the failure if it came first after all
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        private static async Task<bool> IcmpPing(string host, int timeoutMs)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(host, timeoutMs);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }

        // The Standard TCP/IP monitor's record for this port; null when there is none.
        // A record without a port number falls back to the default raw port.
        private static PrinterLink ReadTcpPort(string portName)
        {
            try
            {
                // The port name is joined into the registry path as given, so a name with a
                // backslash opens a deeper subkey.
                using (var key = Registry.LocalMachine.OpenSubKey(TcpPortsKey + "\\" + portName))
                {
                    if (key == null) return null; // not a configured TCP monitor port
                    var host = key.GetValue("HostName") as string;
                    // HostName is preferred; an empty one falls back to IPAddress, and a record
                    // with neither gives an empty host, which Probe then skips.
                    if (string.IsNullOrWhiteSpace(host)) host = key.GetValue("IPAddress") as string;
                    var raw = key.GetValue("PortNumber");
                    // A missing or non-DWORD value yields 0, which becomes the default port 9100
                    // below.
                    var port = raw is int ? (int)raw : 0; // RegistryKey hands REG_DWORD back as Int32
                    return new PrinterLink { PortName = portName, Kind = "network",
                        Host = (host ?? "").Trim(), Port = port > 0 ? port : DefaultRawPort };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Whether a USB printer port's own device is attached right now, or null when
        /// it cannot be told (no device record for that port, or enumeration failed).
        /// The port is resolved to its USBPRINT device instance, which is then looked up
        /// among the currently present USBPRINT devices.
        /// </summary>
        public static bool? UsbPortPresent(string portName)
        {
            var instanceId = FindUsbPrintInstance(portName);
            if (instanceId == null) return null;
            string[] present;
            // A failed enumeration yields null, like a missing record, so "false" always means the
            // device was looked up and is not present.
            if (!UsbPresence.TryPresentIds(UsbPrintEnumerator, out present)) return null;
            // Instance IDs are compared without regard to case.
            return present.Any(id => string.Equals(id, instanceId,
                StringComparison.OrdinalIgnoreCase));
        }

        // The instance whose Device Parameters\PortName names this port, as the
        // PnP instance ID under USBPRINT ("USBPRINT\<device>\<instance>").
        // Null when no instance configures this port.
        private static string FindUsbPrintInstance(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName)) return null;
            try
            {
                using (var root = Registry.LocalMachine.OpenSubKey(UsbPrintEnumKey))
                {
                    if (root == null) return null;
                    foreach (var deviceName in root.GetSubKeyNames())
                    {
                        using (var device = root.OpenSubKey(deviceName))
                        {
                            if (device == null) continue;
                            foreach (var instanceName in device.GetSubKeyNames())
                            {
                                using (var parameters = device.OpenSubKey(
                                    instanceName + "\\Device Parameters"))
                                {
                                    if (parameters == null) continue;
                                    var configured = parameters.GetValue("PortName") as string;
                                    // The first instance whose PortName matches, ignoring case and
                                    // surrounding spaces, wins; later duplicates are not seen.
                                    if (!string.IsNullOrEmpty(configured)
                                        && string.Equals(configured.Trim(), portName.Trim(),
                                            StringComparison.OrdinalIgnoreCase))
                                        return "USBPRINT\\" + deviceName + "\\" + instanceName;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Only the shapes a raw-port probe can be aimed at — never resolved or queried.</summary>
        public static bool LooksLikeHost(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            IPAddress ip;
            // Any string IPAddress parses, IPv4 or IPv6, is accepted before the character rules
            // below.
            if (IPAddress.TryParse(s, out ip)) return true; // dotted quad / v6
            // A host must contain a dot that is not the first character, so a single label such as
            // "printer" is rejected.
            if (s.IndexOf('.') <= 0) return false;
            // hostname: letters, digits, dot, dash only — no slashes, colons, spaces
            return s.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-');
        }

        private static bool Starts(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
