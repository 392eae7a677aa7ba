/*
 * Registers four GET routes that report on an installed printer by its name, each rejecting a
 * blank name with 400 and turning an unexpected exception into a logged 500 that carries the
 * exception text. The paper-size route reads the driver's default page, then runs two further
 * lookups, printable area and a page-length probe through ProbePageHeightMm, each guarded so its
 * failure only logs a warning and leaves its fields null. The jobs and status routes pass
 * SpoolQueue data through as JSON. The connection route combines spooler state with a live probe
 * of the printer's port through PrinterConnection.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using TelviZo.Http;
using TelviZo.Logging;
using TelviZo.Services;

namespace TelviZo.Endpoints
{
    // Printer endpoints: GET /printers/paper-size?name=<PrinterName>,
    // GET /printers/jobs?name=<PrinterName>, GET /printers/status?name=<PrinterName>
    // and GET /printers/connection?name=<PrinterName>.
    // Sizes come from System.Drawing.Printing.PrinterSettings + PaperSize
    // (hundredths of an inch, converted to mm).
    public static class PrinterEndpoints
    {
        // Width in hundredths of an inch, same units as PaperSize.Width.
        // Asks the driver for a custom page of the given width and height and
        // reads back the region it reports for it, measured via
        // e.Graphics.VisibleClipBounds.
        private static double ProbePageHeightMm(PrinterSettings ps, int widthHundredths, double heightMm, out double? widthOutMm)
        {
            // Built from the printer's settings, so the probe page differs from the driver's page
            // only in paper size and margins.
            PageSettings probe = new PageSettings(ps);
            PaperSize trial = new PaperSize(
                "GalvolinProbe", widthHundredths,
                (int)Math.Round(heightMm / 0.254));
            // Tagged as a custom kind so the requested width and height, not a predefined paper
            // kind, describe the trial page.
            trial.RawKind = (int)PaperKind.Custom;
            probe.PaperSize = trial;
            // No requested margins, so any shrink of the reported region comes from the driver
            // rather than from this page setup.
            probe.Margins = new Margins(0, 0, 0, 0);

            // The measurement graphics is disposed as soon as both sizes are read, and widthOutMm
            // is set on every normal return.
            using (System.Drawing.Graphics g = ps.CreateMeasurementGraphics(probe))
            {
                var clip = g.VisibleClipBounds;
                // The clip size is read as hundredths of an inch: a width of 850 gives 850 × 25.4
                // / 100 = 215.9 mm.
                widthOutMm = clip.Width * 25.4 / 100.0;
                return clip.Height * 25.4 / 100.0;
            }
        }

        public static void Map(Router router, ILog log)
        {
            // Printer paper size, read from the installed driver's default
            // PaperSize via System.Drawing.Printing.PrinterSettings, in millimetres.
            router.Get("/printers/paper-size", ctx =>
            {
                string name = ctx.Query["name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    return ctx.Json(new { success = false, message = "name required" }, 400);
                }

                try
                {
                    PrinterSettings ps = new PrinterSettings { PrinterName = name };
                    // An unknown name leaves IsValid false, which becomes a 404 before any paper
                    // data is read.
                    if (!ps.IsValid)
                    {
                        return ctx.Json(new { success = false, message = "printer not found" }, 404);
                    }

                    PaperSize paper = ps.DefaultPageSettings.PaperSize;
                    // PaperSize is in hundredths of an inch, so a 827 × 1169 page gives about
                    // 210.1 × 296.9 mm.
                    double widthMm = paper.Width * 25.4 / 100.0;
                    double heightMm = paper.Height * 25.4 / 100.0;

                    // The driver's printable region and hard margin.
                    double? printableWidthMm = null, printableHeightMm = null, hardMarginMm = null;
                    // A separate try, so a driver that fails here only leaves these fields null
                    // instead of failing the whole request.
                    try
                    {
                        var area = ps.DefaultPageSettings.PrintableArea;
                        // A zero-sized printable area leaves both printable fields null, but the
                        // hard margin is still read.
                        if (area.Width > 0 && area.Height > 0)
                        {
                            printableWidthMm = area.Width * 25.4 / 100.0;
                            printableHeightMm = area.Height * 25.4 / 100.0;
                        }
                        // Only the horizontal hard margin is reported.
                        hardMarginMm = ps.DefaultPageSettings.HardMarginX * 25.4 / 100.0;
                    }
                    catch (Exception ex)
                    {
                        log.Warn("printable-area unavailable for '" + name + "'", ex);
                    }

                    // Whether the driver supports a variable page length:
                    // probe the region it reports at two different requested
                    // heights (same width); a spread of more than 5mm means
                    // variable.
                    bool? variableLength = null;
                    double? probeWidthMm = null, probeShortMm = null, probeLongMm = null;
                    try
                    {
                        // Skipped when the default paper reports no size, leaving variableLength
                        // and all probe fields null.
                        if (paper.Width > 0 && paper.Height > 0)
                        {
                            // Both probes keep the default paper width and differ only in
                            // requested height, so any change in reported height comes from the
                            // page length.
                            double shortH = ProbePageHeightMm(ps, paper.Width, 50.0, out probeWidthMm);
                            double longH = ProbePageHeightMm(ps, paper.Width, 250.0, out _);
                            probeShortMm = shortH;
                            probeLongMm = longH;
                            // A driver clipping both requests to 279.4 mm gives a spread of 0, so
                            // false; one returning 50 and 250 gives 200, so true.
                            variableLength = Math.Abs(longH - shortH) > 5.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn("page-length probe unavailable for '" + name + "'", ex);
                    }

                    // Fields left null by a skipped or failed lookup are still sent, with null
                    // values.
                    return ctx.Json(new
                    {
                        success = true,
                        widthMm,
                        heightMm,
                        printableWidthMm,
                        printableHeightMm,
                        hardMarginMm,
                        variableLength,
                        probeWidthMm,
                        probeShortMm,
                        probeLongMm
                    });
                }
                catch (Exception ex)
                {
                    log.Warn("paper-size failed for '" + name + "'", ex);
                    return ctx.Json(new { success = false, message = ex.Message }, 500);
                }
            });

            // Spooler print queue for the printer. status is the spooler's
            // own job word, verbatim.
            router.Get("/printers/jobs", ctx =>
            {
                string name = ctx.Query["name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    return ctx.Json(new { success = false, message = "name required" }, 400);
                }

                try
                {
                    var jobs = new List<object>();
                    // An empty queue yields success with an empty jobs array; each job's fields
                    // are copied one for one.
                    foreach (SpoolQueue.SpoolJob j in SpoolQueue.GetJobs(name))
                    {
                        jobs.Add(new
                        {
                            id = j.Id,
                            documentName = j.DocumentName,
                            status = j.Status,
                            statusFlags = j.StatusFlags,
                            totalPages = j.TotalPages,
                            pagesPrinted = j.PagesPrinted,
                            submittedAt = j.SubmittedAt
                        });
                    }
                    return ctx.Json(new { success = true, jobs });
                }
                catch (Exception ex)
                {
                    log.Warn("printer jobs failed for '" + name + "'", ex);
                    return ctx.Json(new { success = false, message = ex.Message }, 500);
                }
            });

            // Printer state as the spooler reports it, with its status word
            // and flags.
            router.Get("/printers/status", ctx =>
            {
                string name = ctx.Query["name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    return ctx.Json(new { success = false, message = "name required" }, 400);
                }

                try
                {
                    // Any failure here, an unknown printer included, ends in the 500 below; only
                    // the connection route turns a missing printer into a 404.
                    SpoolQueue.PrinterState st = SpoolQueue.GetState(name);
                    return ctx.Json(new
                    {
                        success = true,
                        status = st.Status,
                        statusFlags = st.StatusFlags,
                        numberOfJobs = st.NumberOfJobs,
                        isOffline = st.IsOffline,
                        isPaperOut = st.IsPaperOut,
                        isPaperJam = st.IsPaperJam,
                        isDoorOpen = st.IsDoorOpen,
                        isInError = st.IsInError,
                        isPaused = st.IsPaused,
                        isNotAvailable = st.IsNotAvailable,
                        workOffline = st.WorkOffline
                    });
                }
                catch (Exception ex)
                {
                    log.Warn("printer status failed for '" + name + "'", ex);
                    return ctx.Json(new { success = false, message = ex.Message }, 500);
                }
            });

            // Physical connection state, probed from the bridge over the
            // printer's port, once per request. The spooler fields say what
            // Windows believes about the same printer.
            router.Get("/printers/connection", async ctx =>
            {
                string name = ctx.Query["name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    await ctx.Json(new { success = false, message = "name required" }, 400);
                    // The handler is async and writes its response itself, so it must return here
                    // or it would go on and write a second response.
                    return;
                }

                try
                {
                    SpoolQueue.PrinterState state = null;
                    try
                    {
                        state = SpoolQueue.GetState(name);
                    }
                    catch (Exception sx)
                    {
                        // Only a printer that is not installed at all is a 404.
                        log.Warn("connection: GetState failed for '" + name + "'", sx);
                        var ps = new System.Drawing.Printing.PrinterSettings { PrinterName = name };
                        // An installed printer whose state lookup failed continues with state
                        // null, so the port is resolved from a null name and the spooler fields
                        // are sent as null.
                        if (!ps.IsValid)
                        {
                            await ctx.Json(new { success = false, message = "printer not found" }, 404);
                            return;
                        }
                    }
                    string portName = state == null ? null : state.PortName;
                    PrinterLink link = PrinterConnection.Resolve(portName);
                    // Awaited on every request, so the response carries live TCP and ping results
                    // rather than cached ones.
                    PrinterProbe p = await PrinterConnection.Probe(link, 2000, 1000);
                    await ctx.Json(new
                    {
                        success = true,
                        portName = link.PortName,
                        kind = link.Kind,
                        host = link.Host,
                        port = link.Port,
                        usbPresent = link.UsbPresent,
                        tcpOk = p.TcpOk,
                        tcpMs = p.TcpMs,
                        pingOk = p.PingOk,
                        pingMs = p.PingMs,
                        spoolerOffline = state == null ? (bool?)null : state.IsOffline,
                        spoolerWorkOffline = state == null ? (bool?)null : state.WorkOffline,
                        spoolerStatus = state == null ? null : state.Status
                    });
                }
                catch (Exception ex)
                {
                    log.Warn("printer connection failed for '" + name + "'", ex);
                    await ctx.Json(new { success = false, message = ex.Message }, 500);
                }
            });
        }
    }
}
