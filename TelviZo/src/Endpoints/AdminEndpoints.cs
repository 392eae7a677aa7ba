/*
 * Registers three admin routes on the router: opening a firewall port, deleting a firewall rule by
 * name, and installing a certificate file into machine-level stores. Each handler reads a JSON
 * body and answers 400 when a required field is missing. It then hands the values to
 * FirewallService or CertificateService. Only the certificate route catches exceptions; it logs
 * them and answers 500 with the exception message.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TelviZo.Admin;
using TelviZo.Http;
using TelviZo.Logging;

namespace TelviZo.Endpoints
{
    public sealed class FirewallOpenRequest
    {
        public string ruleName { get; set; }
        public int    port     { get; set; }
        public string protocol { get; set; }   // "TCP" | "UDP"
        public string direction { get; set; }  // "in" | "out"
    }

    public sealed class FirewallDeleteRequest
    {
        public string ruleName { get; set; }
    }

    public sealed class CertInstallRequest
    {
        public string   certPath { get; set; }
        public string[] stores   { get; set; }  // e.g. ["Root","TrustedPublisher"]
    }

    public static class AdminEndpoints
    {
        public static void Map(Router router, FirewallService firewall, CertificateService certs, ILog log)
        {
            router.Post("/admin/firewall/open-port", ctx =>
            {
                var req = ctx.ReadJson<FirewallOpenRequest>();
                // A port of zero or below counts as missing, so a body that omits port
                // (deserialized as 0) is rejected with 400.
                if (req == null || string.IsNullOrEmpty(req.ruleName) || req.port <= 0)
                    return ctx.Json(new { ok = false, error = "ruleName and port are required" }, 400);

                // An empty protocol falls back to "TCP" and an empty direction to "in". The
                // reply's ok and created fields both carry the same boolean from OpenPort.
                var ok = firewall.OpenPort(req.ruleName, req.port,
                    string.IsNullOrEmpty(req.protocol) ? "TCP" : req.protocol,
                    string.IsNullOrEmpty(req.direction) ? "in" : req.direction);
                return ctx.Json(new { ok = ok, created = ok });
            });

            router.Delete("/admin/firewall/rule", ctx =>
            {
                var req = ctx.ReadJson<FirewallDeleteRequest>();
                if (req == null || string.IsNullOrEmpty(req.ruleName))
                    return ctx.Json(new { ok = false, error = "ruleName is required" }, 400);

                return ctx.Json(new { ok = firewall.RemoveRule(req.ruleName) });
            });

            router.Post("/admin/certificate/install", ctx =>
            {
                var req = ctx.ReadJson<CertInstallRequest>();
                if (req == null || string.IsNullOrEmpty(req.certPath))
                    return ctx.Json(new { ok = false, error = "certPath is required" }, 400);

                var stores = ParseStores(req.stores);
                try
                {
                    // Installation always targets LocalMachine stores, and any exception Install
                    // throws becomes a 500 whose body includes ex.Message.
                    var thumbprint = certs.Install(req.certPath, stores, StoreLocation.LocalMachine);
                    return ctx.Json(new { ok = true, thumbprint = thumbprint });
                }
                catch (Exception ex)
                {
                    // The logger may be null; the null-conditional keeps the 500 reply working
                    // without one.
                    log?.Error("Certificate install failed", ex);
                    return ctx.Json(new { ok = false, error = ex.Message }, 500);
                }
            });
        }

        /// <summary>
        /// A null or empty list defaults to Root and TrustedPublisher. Otherwise each name is
        /// parsed case-insensitively and unknown names are dropped silently. For example,
        /// ["root","bogus"] gives [Root], while ["bogus"] gives an empty array rather than the
        /// defaults.
        /// </summary>
        private static StoreName[] ParseStores(string[] stores)
        {
            if (stores == null || stores.Length == 0)
                return new[] { StoreName.Root, StoreName.TrustedPublisher };

            return stores
                .Select(s => { StoreName n; return Enum.TryParse(s, true, out n) ? (StoreName?)n : null; })
                .Where(n => n.HasValue)
                .Select(n => n.Value)
                .ToArray();
        }
    }
}
