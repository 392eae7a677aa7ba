/*
 * Runs the bridge's admin endpoints end to end, each test against its own Bridge that is disposed
 * when the test ends. Effects are checked outside the HTTP replies: firewall and DNS changes
 * through the lines in the tool state file, and certificates through the LocalMachine X509 stores.
 * Each test also posts bodies that are missing or invalid and expects a 400, a 500 or an ok of
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace TelviZo.Tests
{
    /// <summary>The firewall, certificate and DNS endpoints, with the netsh / ipconfig stand-ins on PATH.</summary>
    public class AdminTests
    {
        /// <summary>
        /// The file is read again on every call, so each assertion sees the state as it stands
        /// after the latest request. If TELVIZO_TOOLS_STATE is unset, the path is null and
        /// File.ReadAllLines throws.
        /// </summary>
        static string[] ToolState() => File.ReadAllLines(Environment.GetEnvironmentVariable("TELVIZO_TOOLS_STATE"));

        [Fact]
        public void Firewall_rule_is_opened_and_deleted_once()
        {
            using (var b = new Bridge())
            {
                // The GUID suffix gives each run its own rule name, so lines left in the shared
                // state file by other runs cannot match.
                var rule = "TelviZo test " + Guid.NewGuid().ToString("N");
                Assert.True((bool)b.Post("admin/firewall/open-port", new { ruleName = rule, port = 38765 }).Body["created"]);
                Assert.Contains($"rule {rule}|in|TCP|38765", ToolState());

                Assert.True((bool)b.Send("DELETE", "admin/firewall/rule", new { ruleName = rule }).Body["ok"]);
                Assert.DoesNotContain(ToolState(), l => l.StartsWith("rule " + rule));
                // Deleting the same rule a second time reports ok as false, so a rule is deleted
                // only once.
                Assert.False((bool)b.Send("DELETE", "admin/firewall/rule", new { ruleName = rule }).Body["ok"]);

                // A body without a port is refused with 400, as is an empty DELETE body on the
                // next line.
                Assert.Equal(400, b.Post("admin/firewall/open-port", new { ruleName = rule }).Status);
                Assert.Equal(400, b.Send("DELETE", "admin/firewall/rule", "").Status);
            }
        }

        static string MakeCertificate()
        {
            // Each call gets a fresh temp folder, so the key and certificate of one call never
            // overwrite those of the next.
            string dir = Path.Combine(Path.GetTempPath(), "telvizo-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cert = Path.Combine(dir, "test.crt");
            using (var p = Process.Start(new ProcessStartInfo("openssl",
                $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/test.key -out {cert} -days 1 -subj /CN=TelviZo-Test")
                { UseShellExecute = false, RedirectStandardError = true }))
            {
                // The redirected stderr is drained before waiting, so openssl cannot block on a
                // full pipe and hang WaitForExit.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            return cert;
        }

        static bool InStore(StoreName name, string thumbprint)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so the self-signed, untrusted test certificate is still found by
            // its thumbprint.
            try { return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0; }
            finally { store.Close(); }
        }

        [Fact]
        public void Certificate_goes_into_the_named_stores_only()
        {
            using (var b = new Bridge())
            {
                // With no stores given, the certificate goes into both Root and TrustedPublisher.
                var (_, both) = b.Post("admin/certificate/install", new { certPath = MakeCertificate() });
                string thumb = (string)both["thumbprint"];
                Assert.True(InStore(StoreName.Root, thumb) && InStore(StoreName.TrustedPublisher, thumb));

                // Names are matched without regard to case; an unknown name is dropped.
                var (_, one) = b.Post("admin/certificate/install", new { certPath = MakeCertificate(), stores = new[] { "trustedpublisher", "NoSuchStore" } });
                thumb = (string)one["thumbprint"];
                Assert.True(InStore(StoreName.TrustedPublisher, thumb));
                // This is a new certificate, so its absence from Root shows that the stores list
                // limits where it goes.
                Assert.False(InStore(StoreName.Root, thumb));

                var (status, missing) = b.Post("admin/certificate/install", new { certPath = "/nonexistent/test.crt" });
                Assert.Equal(500, status);
                Assert.Contains("/nonexistent/test.crt", (string)missing["error"]);
                Assert.Equal(400, b.Post("admin/certificate/install", "").Status);
            }
        }

        [Fact]
        public void Dns_is_set_on_each_active_adapter_and_flushed()
        {
            using (var b = new Bridge())
            {
                // Every adapter that the endpoint reports must get both addresses, dns1 as index 1
                // and dns2 as index 2.
                var (_, set) = b.Post("admin/dns/set", new { dns1 = "1.1.1.1", dns2 = "8.8.4.4" });
                var adapters = set["adapters"].ToObject<string[]>();
                Assert.True((bool)set["ok"], set.ToString());
                Assert.NotEmpty(adapters);
                foreach (var a in adapters)
                {
                    Assert.Contains($"dns {a}|1|1.1.1.1", ToolState());
                    Assert.Contains($"dns {a}|2|8.8.4.4", ToolState());
                }

                // The cases are three octets, an octet over 255, and a host name in dns2, so the
                // secondary address is checked too. An empty dns2 is left out of the first two
                // cases, so their refusal comes from dns1.
                foreach (var bad in new[] { new { dns1 = "1.1.1", dns2 = "" }, new { dns1 = "300.1.1.1", dns2 = "" }, new { dns1 = "1.1.1.1", dns2 = "dns.example" } })
                {
                    var (_, refused) = b.Post("admin/dns/set", bad);
                    Assert.False((bool)refused["ok"]);
                    Assert.Equal("Invalid DNS address", (string)refused["message"]);
                }
                Assert.Equal(400, b.Post("admin/dns/set", "").Status);

                // Flushes are counted before and after the request rather than as a total, because
                // earlier requests or tests may already have written flush lines.
                int flushes = ToolState().Count(l => l.StartsWith("flush "));
                Assert.True((bool)b.Post("admin/dns/flush").Body["ok"]);
                Assert.Equal(flushes + 1, ToolState().Count(l => l.StartsWith("flush ")));
            }
        }
    }
}
