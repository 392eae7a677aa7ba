/*
 * Checks the /printers routes against a local CUPS queue, using the CUPS command-line tools to
 * pause it, queue a job and clean up. It also calls the pure helpers in SpoolQueue and
 * PrinterConnection directly. Connection probing is tested by briefly listening on the raw printer
 * port. Port classification adds a temporary registry key under the Standard TCP/IP port monitor
 * and deletes it in finally.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using TelviZo.Services;
using Xunit;

namespace TelviZo.Tests
{
    /// <summary>
    /// The /printers endpoints against the CUPS queue TelviZo_Receipt (socket://127.0.0.1:9100) that
    /// stubs/printer/setup.sh creates, and the rules they rest on.
    /// </summary>
    public class PrinterTests
    {
        const string Printer = "TelviZo_Receipt";

        /// <summary>
        /// Runs a tool and writes any input to it. Closing stdin lets tools that read it see end of
        /// input, and draining stdout keeps the child from blocking on a full pipe. The tool must
        /// exit with 0.
        /// </summary>
        static void Run(string file, string args, string input = null)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                if (input != null) p.StandardInput.Write(input);
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void Paper_size_comes_from_the_queue_and_a_blank_name_is_refused()
        {
            using (var b = new Bridge())
            {
                var (status, size) = b.Get("printers/paper-size?name=" + Printer);
                Assert.Equal(200, status);
                // The queue's page is 210 × 297 mm, compared to 0 decimal places.
                Assert.Equal(210.0, (double)size["widthMm"], 0);
                Assert.Equal(297.0, (double)size["heightMm"], 0);
                // A name that is a single space is refused with 400 on all four routes.
                foreach (var path in new[] { "paper-size", "jobs", "status", "connection" })
                    Assert.Equal(400, b.Get($"printers/{path}?name=%20").Status);
            }
        }

        [Fact]
        public void Jobs_queue_while_the_printer_is_paused_and_it_reports_ready_again()
        {
            using (var b = new Bridge())
            {
                // Disabling the queue keeps the submitted job waiting. The finally block cancels
                // every job and re-enables the queue so later tests see it ready.
                Run("cupsdisable", Printer);
                try
                {
                    Run("lp", $"-o raw -d {Printer} -t TelviZo-test-receipt", "receipt\n");
                    var (_, jobs) = b.Get("printers/jobs?name=" + Printer);
                    var job = jobs["jobs"].Last;
                    Assert.Equal("TelviZo-test-receipt", (string)job["documentName"]);
                    // The waiting job has no status flags set and no status text, so it reads
                    // NONE.
                    Assert.Equal("NONE", (string)job["status"]);
                    Assert.True(DateTime.UtcNow - (DateTime)job["submittedAt"] < TimeSpan.FromMinutes(5));

                    var (_, paused) = b.Get("printers/status?name=" + Printer);
                    Assert.Equal(("PAUSED", true), ((string)paused["status"], (bool)paused["isPaused"]));
                    Assert.True((int)paused["numberOfJobs"] >= 1);
                }
                finally
                {
                    Run("cancel", "-a " + Printer);
                    Run("cupsenable", Printer);
                }
                var (_, ready) = b.Get("printers/status?name=" + Printer);
                // After cancel -a and cupsenable the queue reports READY with no jobs.
                Assert.Equal(("READY", 0), ((string)ready["status"], (int)ready["numberOfJobs"]));
                // An unknown printer name gives 500, while a blank name gives 400.
                Assert.Equal(500, b.Get("printers/jobs?name=NoSuchPrinter").Status);
            }
        }

        [Fact]
        public void Connection_probes_the_network_printer_then_pings_it()
        {
            using (var b = new Bridge())
            {
                // Listening on DefaultRawPort, the queue's 9100, makes the TCP probe succeed.
                // pingOk stays null because no ping is tried.
                var printer = new TcpListener(IPAddress.Loopback, PrinterConnection.DefaultRawPort);
                printer.Start();
                try
                {
                    var (_, up) = b.Get("printers/connection?name=" + Printer);
                    Assert.Equal(("127.0.0.1", "network", 9100, true), ((string)up["portName"], (string)up["kind"], (int)up["port"], (bool)up["tcpOk"]));
                    Assert.Null((bool?)up["pingOk"]);
                }
                finally { printer.Stop(); }
                var (_, down) = b.Get("printers/connection?name=" + Printer);
                Assert.False((bool)down["tcpOk"]);
                Assert.True((bool)down["pingOk"]);
            }
        }

        [Fact]
        public void Status_words_name_each_known_flag()
        {
            // The flags 0x10 | 0x1 give "PRINTING|PAUSED" and the text is ignored. With no flags
            // the text is used trimmed, and with null text the result is "NONE".
            Assert.Equal("PRINTING|PAUSED", SpoolQueue.DescribeJobStatus(0x10 | 0x1, "ignored"));
            Assert.Equal("Waiting", SpoolQueue.DescribeJobStatus(0, " Waiting "));
            Assert.Equal("NONE", SpoolQueue.DescribeJobStatus(0, null));
            Assert.Equal("PAUSED|OFFLINE|DOOR_OPEN", SpoolQueue.DescribePrinterStatus(0x1 | 0x80 | 0x400000));
            // 0x4 is not among the named printer flags, so it reads as READY.
            Assert.Equal("READY", SpoolQueue.DescribePrinterStatus(0x4));
        }

        [Fact]
        public void Ports_are_classified_in_order()
        {
            // A UNC share yields kind shared with host srv. The names after it reach parallel,
            // serial, file, network through the IP_ prefix, wsd and other.
            Assert.Equal(("shared", "srv"), Kind(@"\\srv\receipts"));
            Assert.Equal("parallel", PrinterConnection.Resolve("LPT1:").Kind);
            Assert.Equal("serial", PrinterConnection.Resolve("COM3:").Kind);
            Assert.Equal("file", PrinterConnection.Resolve("nul").Kind);
            Assert.Equal("file", PrinterConnection.Resolve("PORTPROMPT:").Kind);
            Assert.Equal(("network", "printer.local"), Kind("IP_printer.local"));
            Assert.Equal("wsd", PrinterConnection.Resolve("WSD-1234").Kind);
            Assert.Equal("other", PrinterConnection.Resolve("Microsoft Print to PDF").Kind);

            // The seeded USB printer's port is present; a port with no USBPRINT record cannot be told.
            var usb = PrinterConnection.Resolve("USB001");
            Assert.Equal(("usb", true), (usb.Kind, usb.UsbPresent));
            Assert.Null(PrinterConnection.Resolve("USB009").UsbPresent);

            // A port the Standard TCP/IP monitor records wins over its WSD-looking name.
            const string ports = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
            // The key has an empty HostName and IPAddress 10.1.2.3. Resolve takes the IP and the
            // default port 9100.
            using (var key = Registry.LocalMachine.CreateSubKey(ports + "WSD-telvizo-test"))
            {
                key.SetValue("HostName", "");
                key.SetValue("IPAddress", "10.1.2.3");
            }
            try
            {
                var link = PrinterConnection.Resolve("WSD-telvizo-test");
                Assert.Equal(("network", "10.1.2.3", 9100), (link.Kind, link.Host, link.Port));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(ports + "WSD-telvizo-test"); }
        }

        /// <summary>
        /// Resolves a port name and returns just its kind and host for tuple comparison.
        /// </summary>
        static (string, string) Kind(string port)
        {
            var link = PrinterConnection.Resolve(port);
            return (link.Kind, link.Host);
        }

        /// <summary>
        /// An IP literal or a dotted name counts as a host. A bare single label, a leading dot, a
        /// slash or a blank does not.
        /// </summary>
        [Theory]
        [InlineData("192.168.1.50", true)]
        [InlineData("::1", true)]
        [InlineData("printer.local", true)]
        [InlineData("printer", false)]
        [InlineData(".local", false)]
        [InlineData("print/er.local", false)]
        [InlineData(" ", false)]
        public void Host_shapes(string s, bool expected)
        {
            Assert.Equal(expected, PrinterConnection.LooksLikeHost(s));
        }
    }
}
