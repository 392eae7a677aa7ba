/*
 * Registers GET /health, which reports "ok", the supplied version, whole seconds since startedUtc,
 * and the loaded and failed driver lists from IHealthInfo.
 */
using System;
using TelviZo.Http;
using TelviZo.Services;

namespace TelviZo.Endpoints
{
    public static class HealthEndpoints
    {
        public static void Map(Router router, IHealthInfo health, DateTime startedUtc, string version)
        {
            router.Get("/health", ctx =>
            {
                // The cast truncates, so 59.9 s reports 59. startedUtc must be UTC since it is
                // subtracted from UtcNow; a local time would skew uptime by the zone offset.
                var uptime = (int)(DateTime.UtcNow - startedUtc).TotalSeconds;
                return ctx.Json(new
                {
                    status         = "ok",
                    version        = version,
                    uptimeSeconds  = uptime,
                    loadedDrivers  = health.LoadedDrivers,
                    failedDrivers  = health.FailedDrivers
                });
            });
        }
    }
}
