using System;
using System.Collections.Generic;
using System.Threading;
using TelviZo.CallerId;
using TelviZo.Logging;
using TelviZo.Pos;

namespace TelviZo.Drivers
{
    /// <summary>
    /// The bridge's console host. The till starts it as
    /// TelviZoDrivers.exe --port P --token T --parent-pid PID --lang fa|en --log-dir DIR [--debug]
    ///                   [--city-code 021] [--recordings DIR]
    /// and it serves until Ctrl+C / SIGTERM, or until the watchdog sees the parent gone.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            BridgeOptions opts;
            string cityCode, recordings;
            try { opts = ParseOptions(args, out cityCode, out recordings); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            var log = new FileLogger(opts.LogDir ?? "logs", opts.Debug, 30);
            var pos = new PosService(PosFactories(log, opts.Lang), log, lang: opts.Lang);
            pos.ProbeDrivers();

            var callerId = new CallerIdService();
            var techno = new TechnoCallerDriver(callerId, log, cityCode);
            var posCallerId = new PosCallerIdDriver(callerId, log, cityCode, recordings);
            techno.Start();
            if (!posCallerId.Start()) log.Warn("POS caller-ID device not started.");

            var stopped = new ManualResetEvent(false);
            using (var host = new BridgeHost(opts, log, pos, callerId))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
                // The watchdog ends the process with Environment.Exit: the caller-ID pump is let go
                // first, as Mono's exit waits on a thread blocked in the native message loop.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { posCallerId.Dispose(); stopped.Set(); };
                host.Start();
                Console.WriteLine($"TelviZo bridge listening on http://127.0.0.1:{host.Port}/");
                WaitHandle term = SigTerm();
                if (term != null) new Thread(() => { term.WaitOne(); stopped.Set(); }) { IsBackground = true }.Start();
                stopped.WaitOne();
                log.Info("TelviZo stopping.");
                techno.Dispose();
                posCallerId.Dispose();
                pos.Dispose();
            }
            return 0;
        }

        /// <summary>One driver factory per PSP, each driver with the log and the language.</summary>
        public static Dictionary<string, Func<IPosDriver>> PosFactories(ILog log, string lang)
        {
            return new Dictionary<string, Func<IPosDriver>>(StringComparer.Ordinal)
            {
                { Psp.AP, () => new ApDriver(log, lang) },
                { Psp.PARSIAN, () => new ParsianDriver(log, lang) },
                { Psp.NOVIN, () => new NovinDriver(log, lang) },
                { Psp.IRAN_KISH, () => new IranKishDriver(log, lang) },
                { Psp.BEH_PARDAKHTE_MELLAT, () => new BehPardakhtDriver(log, lang) },
                { Psp.SEP, () => new SepDriver(log, lang) },
            };
        }

        /// <summary>
        /// Under Mono, SIGTERM ends the process without ProcessExit; Mono.Posix's UnixSignal (a
        /// WaitHandle) is signalled instead. Null where there is no Mono.Posix (Windows).
        /// </summary>
        private static WaitHandle SigTerm()
        {
            const string posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            Type signal = Type.GetType("Mono.Unix.UnixSignal" + posix), signum = Type.GetType("Mono.Unix.Native.Signum" + posix);
            try { return signal == null ? null : (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(signum, "SIGTERM")); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The bridge's options, and the caller-ID ones: --city-code (put in front of local numbers)
        /// and --recordings (the folder for call recordings, "recordings" by default).
        /// </summary>
        public static BridgeOptions ParseOptions(string[] args, out string cityCode, out string recordings)
        {
            var opts = new BridgeOptions();
            cityCode = "";
            recordings = "recordings";
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (name == "--debug") { opts.Debug = true; continue; }
                if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + name);
                string value = args[++i];
                switch (name)
                {
                    case "--port": opts.Port = int.Parse(value); break;
                    case "--token": opts.Token = value; break;
                    case "--parent-pid": opts.ParentPid = int.Parse(value); break;
                    case "--lang": opts.Lang = value; break;
                    case "--log-dir": opts.LogDir = value; break;
                    case "--city-code": cityCode = value; break;
                    case "--recordings": recordings = value; break;
                    default: throw new ArgumentException("unknown option " + name);
                }
            }
            return opts;
        }
    }
}
