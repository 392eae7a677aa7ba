using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TelviZo.Logging;

namespace TelviZo.Services
{
    /// <summary>
    /// Parent-liveness watchdog: polls the parent process and calls back once it is gone.
    /// Disabled when no parent PID is supplied.
    /// </summary>
    public sealed class WatchdogService
    {
        private readonly ILog _log;

        public WatchdogService(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Poll until the parent process exits, then invoke <paramref name="onParentExit"/>.
        /// The poll runs on a background task and never blocks the caller.
        /// </summary>
        /// <param name="parentPid">The PID of the parent process whose presence is watched.</param>
        /// <param name="onParentExit">Called (once) when the parent process is confirmed gone.</param>
        /// <param name="intervalMs">Poll interval in milliseconds (default 3000).</param>
        /// <param name="ct">Token that cancels the watchdog when requested.</param>
        public void Watch(int parentPid, Action onParentExit, int intervalMs = 3000,
                          CancellationToken ct = default(CancellationToken))
        {
            // Zero or a negative PID turns the watchdog off, so the bridge then keeps running
            // until stopped.
            if (parentPid <= 0)
            {
                _log.Info("No parent PID supplied; watchdog disabled.");
                return;
            }

            _log.Info($"Watchdog watching parent PID {parentPid} every {intervalMs}ms.");

            // The task is not awaited; an exception thrown by the callback ends the loop unseen.
            Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // The parent is checked before the first delay, so a parent already gone is
                    // caught at once.
                    if (!IsRunning(parentPid))
                    {
                        _log.Warn($"Parent process {parentPid} exited. Shutting down bridge.");
                        onParentExit();
                        return;
                    }
                    // Cancelling the token during the delay ends the loop without calling the
                    // callback.
                    try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); }
                    catch (TaskCanceledException) { break; }
                }
            });
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                    return !p.HasExited;
            }
            catch
            {
                // Any lookup failure counts as exited, so a PID that cannot be opened also
                // triggers the shutdown.
                return false; // the process is gone (or access denied) — treat as exited
            }
        }
    }
}
