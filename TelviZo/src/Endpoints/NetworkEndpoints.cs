/*
 * Maps two DNS admin routes. /admin/dns/set passes dns1 and dns2 to DnsService.Apply and echoes
 * its ok, cancelled, message and adapters fields. /admin/dns/flush returns Flush's result as ok.
 */
using TelviZo.Admin;
using TelviZo.Http;
using TelviZo.Logging;

namespace TelviZo.Endpoints
{
    public sealed class DnsSetRequest
    {
        public string dns1 { get; set; }
        public string dns2 { get; set; }
    }

    public static class NetworkEndpoints
    {
        public static void Map(Router router, DnsService dns, ILog log)
        {
            router.Post("/admin/dns/set", ctx =>
            {
                var req = ctx.ReadJson<DnsSetRequest>();
                // Only a missing body is rejected; null or empty dns1 and dns2 values go to Apply
                // unchecked.
                if (req == null) return ctx.Json(new { ok = false, error = "body required" }, 400);

                var result = dns.Apply(req.dns1, req.dns2);
                return ctx.Json(new
                {
                    ok        = result.ok,
                    cancelled = result.cancelled,
                    message   = result.message,
                    adapters  = result.adapters
                });
            });

            router.Post("/admin/dns/flush", ctx =>
            {
                return ctx.Json(new { ok = dns.Flush() });
            });
        }
    }
}
