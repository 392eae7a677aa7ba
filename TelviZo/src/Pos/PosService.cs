using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelviZo.Logging;
using TelviZo.Services;

namespace TelviZo.Pos
{
    /// <summary>
    /// Owns the PSP driver for every payment method, keyed by "PSP:terminalId".
    /// One <see cref="IPosDriver"/> per terminal — Init can never overwrite another terminal's device.
    ///
    /// Calls to the same PSP are serialised by a per-PSP gate, and each transaction is bounded
    /// by an internal timeout.
    /// </summary>
    public sealed class PosService : IHealthInfo, IDisposable
    {
        /// <summary>
        /// Each charge is cut off a few seconds before the host gives up, so a result still goes
        /// back before the host's own timeout.
        /// </summary>
        public const int InternalTimeoutSeconds = 97;   // just under host's 100 s
        /// <summary>
        /// Init waits only briefly for the PSP gate, so a charge still running on that PSP's reader
        /// makes Init fail instead of hanging.
        /// </summary>
        public const int InitGateWaitSeconds = 5;       // fail fast when the device is busy

        /// <summary>
        /// Together with the delay below, a locked DLL is retried for about nine seconds before
        /// loading is given up.
        /// </summary>
        private const int DllLoadMaxRetries = 10;
        private const int DllLoadRetryDelayMs = 1000;

        private readonly Dictionary<string, Func<IPosDriver>> _factories;
        /// <summary>
        /// Keyed by "PSP:terminalId", so each terminal has its own driver and Init replaces only
        /// that entry.
        /// </summary>
        private readonly Dictionary<string, IPosDriver> _instances = new Dictionary<string, IPosDriver>(StringComparer.Ordinal);
        /// <summary>
        /// One gate per PSP, shared by all of that PSP's terminals, so no two calls reach the same
        /// provider at once.
        /// </summary>
        private readonly Dictionary<string, SemaphoreSlim> _pspGates = new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by PSP alone, so the stale check compares a reply with the last success from any
        /// terminal of that PSP.
        /// </summary>
        private readonly Dictionary<string, PosLastResult> _lastResults = new Dictionary<string, PosLastResult>(StringComparer.Ordinal);
        /// <summary>
        /// Guards all the dictionaries and the failed set; it is never held across device I/O or a
        /// semaphore wait.
        /// </summary>
        private readonly object _gate = new object();

        private readonly ILog _log;
        private readonly int _timeoutSeconds;
        private readonly string _lang;

        public PosService(
            Dictionary<string, Func<IPosDriver>> factories,   // one factory per configured PSP
            ILog log,
            int internalTimeoutSeconds = InternalTimeoutSeconds,
            string lang = null)
        {
            _factories = factories ?? throw new ArgumentNullException(nameof(factories));
            _log = log;
            _timeoutSeconds = internalTimeoutSeconds;
            _lang = lang;
        }

        /// <summary>Configured PSPs whose driver has not failed to load.</summary>
        public IReadOnlyList<string> LoadedDrivers
        {
            get { lock (_gate) return _factories.Keys.Where(k => !_failed.Contains(k)).ToList(); }
        }

        /// <summary>PSPs whose driver failed to load.</summary>
        public IReadOnlyList<string> FailedDrivers
        {
            get { lock (_gate) return _failed.ToList(); }
        }

        /// <summary>
        /// Probe-loads every configured driver so load problems surface and get logged
        /// up front instead of on the first payment attempt. A driver that fails to load is
        /// recorded in FailedDrivers and logged; nothing is thrown.
        /// Disposes each probe instance immediately, so no device I/O happens here.
        /// </summary>
        public void ProbeDrivers()
        {
            foreach (var kvp in _factories)
            {
                try
                {
                    // A factory that returns null counts as a successful load here.
                    CreateWithRetry(kvp.Value, kvp.Key)?.Dispose();
                    lock (_gate) _failed.Remove(kvp.Key);
                }
                catch (Exception ex)
                {
                    _log?.Error($"Driver {kvp.Key} failed to load; it will be unavailable.", ex);
                    lock (_gate) _failed.Add(kvp.Key);
                }
            }
        }

        public void Init(string psp, PosTerminalConfig terminal)
        {
            if (!_factories.TryGetValue(psp, out var factory))
                throw new PosException(PosStrings.Get(PosMsg.TerminalNotFound, _lang));

            // The PSP gate is taken before the old driver is disposed, so Init never tears down a
            // device while a charge is using it.
            var gate = GateFor(psp);
            if (!gate.Wait(TimeSpan.FromSeconds(InitGateWaitSeconds)))
            {
                _log?.Warn($"POS init {psp}:{terminal.Id} refused — the {psp} device is still busy with a charge.");
                throw new PosException(PosStrings.Get(PosMsg.ReaderBusy, _lang));
            }
            try
            {
                string key = Key(psp, terminal.Id);
                lock (_gate)
                {
                    if (_instances.TryGetValue(key, out var old))
                    {
                        // The old driver is removed even if Dispose throws, so a broken instance
                        // never stays in use.
                        try { old.Dispose(); } catch { /* ignore */ }
                        _instances.Remove(key);
                    }
                }
                // Creation and Initialize run outside _gate, so other terminals keep serving
                // status calls during a slow device start.
                var driver = CreateWithRetry(factory, psp);
                if (!driver.Initialize(terminal))
                {
                    try { driver.Dispose(); } catch { /* ignore */ }
                    throw new PosException(PosStrings.Get(PosMsg.NotInitialized, _lang));
                }
                lock (_gate)
                {
                    _instances[key] = driver;
                    // A successful Init takes the PSP off the failed list that ProbeDrivers may
                    // have filled.
                    _failed.Remove(psp);
                }
                _log?.Info($"POS init ok: {key}");
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<PosResult> SendTransactionAsync(
            string psp, int terminalId, PosTransactionRequest req, CancellationToken ct)
        {
            var pspGate = GateFor(psp);
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // One deadline covers both the wait for the gate and the charge, so time spent
                // queued behind another charge uses up this charge's budget.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(_timeoutSeconds));

                try
                {
                    // The gate is taken only on success; the catch returns without releasing it,
                    // because it was never acquired.
                    await pspGate.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _log?.Warn($"POS {psp}:{terminalId} gave up waiting for the {psp} device to free up.");
                    return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.CancelRequest, _lang) };
                }

                try
                {
                    return await RunTransactionAsync(psp, terminalId, req, timeoutCts).ConfigureAwait(false);
                }
                finally
                {
                    pspGate.Release();
                }
            }
        }

        private SemaphoreSlim GateFor(string psp)
        {
            lock (_gate)
            {
                // A null PSP shares the gate with the empty-string PSP.
                if (!_pspGates.TryGetValue(psp ?? string.Empty, out var gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    _pspGates[psp ?? string.Empty] = gate;
                }
                return gate;
            }
        }

        private async Task<PosResult> RunTransactionAsync(
            string psp, int terminalId, PosTransactionRequest req, CancellationTokenSource timeoutCts)
        {
            IPosDriver driver;
            lock (_gate)
            {
                // The driver is only looked up under the lock; the charge runs outside it.
                if (!_instances.TryGetValue(Key(psp, terminalId), out driver))
                    return new PosResult { Success = false, NotInitialized = true, Message = PosStrings.Get(PosMsg.NotInitialized, _lang) };
            }

            var txn = driver.SendTransactionAsync(req, timeoutCts.Token);
            // A separate delay enforces the limit even when a driver ignores the cancellation
            // token.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_timeoutSeconds), timeoutCts.Token);

            // WhenAny never throws, so the result is awaited again below to get its value or its
            // cancellation.
            if (await Task.WhenAny(txn, timeoutTask).ConfigureAwait(false) == txn)
            {
                PosResult raw;
                try { raw = await txn.ConfigureAwait(false); }
                catch (OperationCanceledException) { return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.CancelRequest, _lang) }; }
                // Only a reply that arrives in time goes through the stale check and can update
                // the remembered result.
                return ScreenForStaleResult(psp, terminalId, req, raw);
            }

            _log?.Warn($"POS transaction timeout ({_timeoutSeconds}s) for {psp}:{terminalId}; late result discarded.");

            // Let a driver that supports it abort the pending call before the next transaction runs.
            try { if (driver is IPosAbortable abortable) abortable.AbortPending(); }
            catch (Exception ex) { _log?.Warn($"AbortPending failed for {psp}:{terminalId}", ex); }

            // The abandoned task is still observed, so a late fault is logged instead of going
            // unobserved.
            ObserveLateResult(txn, psp, terminalId);
            return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.CancelRequest, _lang) };
        }

        private PosResult ScreenForStaleResult(string psp, int terminalId, PosTransactionRequest req, PosResult result)
        {
            // A driver that returns null counts as an uninitialised device.
            if (result == null)
                return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.NotInitialized, _lang) };

            PosLastResult previous;
            lock (_gate) _lastResults.TryGetValue(psp ?? string.Empty, out previous);

            if (PosStaleGuard.IsRepeatOfPrevious(previous, result, req))
            {
                _log?.Error(
                    $"POS STALE RESULT {psp}:{terminalId} — the device returned the PREVIOUS " +
                    $"transaction's identity (rrn={result.Reference} stan={result.TrackingId}) for a " +
                    $"different request. previous: amount={previous.Amount} order={previous.OrderCode} " +
                    $"(terminal {previous.TerminalId}); now: amount={req.Amount} order={req.OrderCode}. " +
                    $"Reported as a failed payment; the previous charge may have really happened.");

                // Only the amount is kept; the repeated STAN/RRN are dropped so the caller cannot
                // record them for this charge.
                return new PosResult
                {
                    Success = false,
                    Message = PosStrings.Get(PosMsg.StaleDeviceResult, _lang),
                    Amount = result.Amount
                };
            }

            // A declined reply returns null here and leaves the last success in place, so a later
            // repeat of that success is still caught.
            var remembered = PosStaleGuard.Remember(psp, terminalId, result, req);
            if (remembered != null)
                lock (_gate) _lastResults[psp ?? string.Empty] = remembered;

            return result;
        }

        public PosStatus GetStatus(string psp, int terminalId)
        {
            lock (_gate)
            {
                if (_instances.TryGetValue(Key(psp, terminalId), out var d))
                    return d.GetStatus();
            }
            return new PosStatus { Online = null, LastError = PosStrings.Get(PosMsg.NotInitialized, _lang) };
        }

        /// <summary>
        /// The PSP call can outlive a request, so its late result is only logged and discarded.
        /// The continuation runs on <see cref="TaskScheduler.Default"/>.
        /// </summary>
        private void ObserveLateResult(Task<PosResult> txn, string psp, int terminalId)
        {
            txn.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                    _log?.Warn($"POS late result {psp}:{terminalId} success={t.Result.Success} tracking={t.Result.TrackingId} (already returned timeout).");
                else if (t.IsFaulted)
                    _log?.Warn($"POS late fault {psp}:{terminalId}", t.Exception?.GetBaseException());
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Only a sharing violation (HRESULT 0x80070020) is retried; any other load error leaves at
        /// once.
        /// </summary>
        private IPosDriver CreateWithRetry(Func<IPosDriver> factory, string name)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= DllLoadMaxRetries; attempt++)
            {
                try
                {
                    return factory();
                }
                catch (System.IO.FileLoadException ex) when (ex.HResult == unchecked((int)0x80070020))
                {
                    // Sharing violation: the DLL is in use by another process.
                    last = ex;
                    _log?.Warn($"{name}: DLL locked, retry {attempt}/{DllLoadMaxRetries}", ex);
                    // No sleep after the final attempt, so the failure comes straight after the
                    // last try.
                    if (attempt < DllLoadMaxRetries)
                        Thread.Sleep(DllLoadRetryDelayMs);
                }
            }
            throw new PosException($"{name}: DLL failed to load after {DllLoadMaxRetries} retries", last);
        }

        /// <summary>
        /// Example: PSP "SEP" with terminal 3 gives the key "SEP:3".
        /// </summary>
        private static string Key(string psp, int terminalId) => psp + ":" + terminalId;

        public void Dispose()
        {
            // Gates are not disposed here; only the drivers are released.
            lock (_gate)
            {
                foreach (var d in _instances.Values)
                    try { d.Dispose(); } catch { /* ignore */ }
                _instances.Clear();
            }
        }
    }

    public sealed class PosException : Exception
    {
        public PosException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>The identity of each PSP's most recent result, kept solely to screen out a repeat.</summary>
    public sealed class PosLastResult
    {
        public string Psp { get; set; }
        public int TerminalId { get; set; }
        public string TrackingId { get; set; }   // STAN
        public string Reference { get; set; }    // RRN
        /// <summary>
        /// Comparing this with the new request tells a retry of the same payment from a different
        /// payment that got the same reply.
        /// </summary>
        public int Amount { get; set; }          // the request's rial amount
        public int OrderCode { get; set; }       // the request's correlation code (0 = none)
    }

    /// <summary>
    /// Detects a device handing back the previous transaction's result for a new request.
    ///
    /// Accepting it as success would ship the wrong tracking code for a real charge.
    /// The test is identity-based, so it cannot hurt a genuine answer: a device that
    /// really did clear a new charge assigns fresh STAN/RRN, which never collide.
    ///
    /// Deliberately narrow. All of these must hold:
    ///   - a success that carries identity at all (failures carry little, and a repeated decline is ordinary);
    ///   - an identity we recorded from an earlier SUCCESS (nothing to repeat otherwise);
    ///   - a DIFFERENT request (the same amount AND the same order code is a plain duplicate we must NOT flag);
    ///   - per-PSP scoping is enforced by the caller reading only this PSP's entry.
    /// </summary>
    public static class PosStaleGuard
    {
        public static bool IsRepeatOfPrevious(PosLastResult previous, PosResult current, PosTransactionRequest req)
        {
            // With no earlier success remembered, the first reply for a PSP is never flagged.
            if (previous == null || current == null || req == null) return false;
            if (!current.Success) return false;                                         // see note above

            // Both STAN and RRN must be present on both sides; one empty field is never enough to
            // call a repeat.
            if (string.IsNullOrEmpty(current.TrackingId) || string.IsNullOrEmpty(current.Reference)) return false;
            if (string.IsNullOrEmpty(previous.TrackingId) || string.IsNullOrEmpty(previous.Reference)) return false;

            if (!SameField(previous.TrackingId, current.TrackingId)) return false;      // STAN must match
            if (!SameField(previous.Reference, current.Reference)) return false;        // RRN must match too

            // Same STAN and RRN, but is it the same REQUEST? An exact repeat — same amount AND
            // same order code — is the caller retrying a lost reply and must stay "already paid".
            bool sameRequest = previous.Amount == req.Amount && previous.OrderCode == req.OrderCode;
            // Example: last success 50,000 rials with order 7, then a request for 80,000 rials
            // with order 9 gets the same STAN and RRN, so it is flagged.
            return !sameRequest;
        }

        /// <summary>Captures identity only from a GENUINE success, so a later repeat of it can be spotted.</summary>
        public static PosLastResult Remember(string psp, int terminalId, PosResult result, PosTransactionRequest req)
        {
            // Only successes are remembered, so a repeated decline never raises a stale alarm.
            if (result == null || req == null || !result.Success) return null;
            return new PosLastResult
            {
                Psp = psp,
                TerminalId = terminalId,
                TrackingId = result.TrackingId,
                Reference = result.Reference,
                Amount = req.Amount,
                OrderCode = req.OrderCode
            };
        }

        /// <summary>
        /// Null and empty are treated the same, and matching is exact and case-sensitive.
        /// </summary>
        private static bool SameField(string a, string b) =>
            string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
    }
}
