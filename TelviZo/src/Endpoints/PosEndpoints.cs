/*
 * Maps the POS routes onto PosService: init configures a terminal for a PSP, transaction sends a
 * payment and flattens the PosResult into JSON, and status reports a terminal's state. Init checks
 * PSP-specific fields before calling the service, and turns a PosException into ok=false with
 * status 200. The transaction route catches nothing, so its exceptions reach BridgeServer's
 * handler and become a 500.
 */
using System;
using System.Threading;
using TelviZo.Http;
using TelviZo.Logging;
using TelviZo.Pos;

namespace TelviZo.Endpoints
{
    public sealed class PosInitRequest
    {
        public string psp { get; set; }
        public int    terminalId { get; set; }
        public string terminalNumber { get; set; }
        public string serialNumber { get; set; }
        public string merchantCode { get; set; }
        public string ip { get; set; }
        public int    port { get; set; }
    }

    public sealed class PosTransactionRequestDto
    {
        public string psp { get; set; }
        public int    terminalId { get; set; }
        public int    amount { get; set; }
        public int    orderCode { get; set; }
    }

    public static class PosEndpoints
    {
        public static void Map(Router router, PosService pos, ILog log)
        {
            router.Post("/pos/init", ctx =>
            {
                var req = ctx.ReadJson<PosInitRequest>();
                if (req == null || string.IsNullOrEmpty(req.psp))
                    return ctx.Json(new { ok = false, error = "Missing psp" }, 400);

                // For BEH_PARDAKHTE_MELLAT the port must fit in a short, 0 to 32767. A port of
                // 40000 therefore gets 400 even though it is a valid TCP port.
                if (req.psp == Psp.BEH_PARDAKHTE_MELLAT)
                {
                    if (req.port < 0 || req.port > short.MaxValue)
                        return ctx.Json(new { ok = false, error = $"Port {req.port} out of range for BEH_PARDAKHTE_MELLAT (max {short.MaxValue})" }, 400);
                }

                // merchantCode is enforced only for IRAN_KISH; other PSPs pass it through, even
                // when empty.
                if (req.psp == Psp.IRAN_KISH && string.IsNullOrEmpty(req.merchantCode))
                    return ctx.Json(new { ok = false, error = "merchantCode is required for IRAN_KISH" }, 400);

                try
                {
                    pos.Init(req.psp, new PosTerminalConfig
                    {
                        Id            = req.terminalId,
                        TerminalNumber = req.terminalNumber,
                        SerialNumber  = req.serialNumber,
                        MerchantCode  = req.merchantCode,
                        Ip            = req.ip,
                        Port          = req.port
                    });
                    return ctx.Json(new { ok = true });
                }
                catch (PosException pex)
                {
                    // The failure is logged as a warning, and the reply keeps status 200, so
                    // callers must check ok rather than the status code.
                    log?.Warn($"/pos/init failed for {req.psp}:{req.terminalId}: {pex.Message}", null);
                    return ctx.Json(new { ok = false, error = pex.Message });
                }
            });

            // This handler is async, so it awaits ctx.Json and returns explicitly; this way only
            // one response is written and closed.
            router.Post("/pos/transaction", async ctx =>
            {
                var req = ctx.ReadJson<PosTransactionRequestDto>();
                if (req == null || string.IsNullOrEmpty(req.psp))
                {
                    await ctx.Json(new { ok = false, error = "Missing psp" }, 400);
                    return;
                }

                // CancellationToken.None means no timeout from this route: the HTTP request waits
                // as long as the service takes.
                var result = await pos.SendTransactionAsync(req.psp, req.terminalId,
                    new PosTransactionRequest
                    {
                        Amount    = req.amount,
                        OrderCode = req.orderCode
                    }, CancellationToken.None);

                await ctx.Json(new
                {
                    success       = result.Success,
                    message       = result.Message,
                    trackingId    = result.TrackingId,
                    reference     = result.Reference,
                    terminalId    = result.TerminalId,
                    serialNo      = result.SerialNo,
                    date          = result.Date,
                    time          = result.Time,
                    cardNumber    = result.CardNumber,
                    amount        = result.Amount,
                    notInitialized = result.NotInitialized,
                    raw           = result.Raw
                });
            });

            // This route always answers 501, whatever the body.
            router.Post("/pos/cancel", ctx =>
            {
                return ctx.Json(new { ok = false, error = "Cancel not supported for Iranian PSP DLLs" }, 501);
            });

            router.Get("/pos/status", ctx =>
            {
                // A missing psp is passed as null, and a missing or unparsable terminalId becomes
                // 0; neither is checked before GetStatus.
                var psp = ctx.Query["psp"];
                int.TryParse(ctx.Query["terminalId"], out var terminalId);
                var status = pos.GetStatus(psp, terminalId);
                return ctx.Json(new
                {
                    online    = status.Online,
                    lastSeen  = status.LastSeen,
                    lastError = status.LastError
                });
            });
        }
    }
}
