using System;
using System.Threading;
using System.Threading.Tasks;
using Intek.PcPosLibrary;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Pos.Mappers;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Driver for Parsian and Novin — both expose the same PCPOS API.
    ///
    /// Threading: PCPOS is event-driven. The DLL raises GetResponse from
    /// one of its own threads when the terminal replies. The driver keeps
    /// ONE permanent subscriber that completes the TaskCompletionSource of
    /// the transaction in flight, and the awaiter only checks a
    /// CancellationToken — no thread ever sleeps.
    /// </summary>
    public abstract class PcPosDriver : IPosDriver
    {
        public string Psp { get; }
        private readonly ILog? _log;
        private readonly string _lang;
        private PosTerminalConfig? _cfg;
        private PCPOS _pcpos = new PCPOS();
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private bool _initialized;

        // Completed by OnResponse, awaited by SendTransactionAsync.
        private TaskCompletionSource<string>? _responseTcs;

        // True while a transaction has been sent and no definitive reply has
        // come back. The next send then rebuilds the transport first.
        private bool _transportPoisoned;
        private int _lastAmount;
        private int _lastOrderCode; // diagnostics only

        protected PcPosDriver(string psp, ILog? log, string lang)
        {
            Psp = psp;
            _log = log;
            _lang = lang;
            _pcpos.GetResponse += OnResponse;
        }

        /// <summary>
        /// Permanent subscriber (fires on a DLL thread). Completes the TCS
        /// the moment the terminal answers.
        ///
        /// A reply that arrives with no TCS to complete is an old
        /// transaction coming back late; it is logged, not discarded.
        /// </summary>
        private void OnResponse(string raw)
        {
            // The field is read once into a local, so a send clearing it on another thread cannot
            // null it between the check and the completion.
            TaskCompletionSource<string>? tcs = _responseTcs;
            // With no transaction waiting, the reply belongs to a send that was already abandoned,
            // so it goes to the late-reply log instead.
            if (tcs == null) { LogLateReplyFrom(_pcpos, raw); return; }
            try
            {
                // Hand back the parsed reply — the mapper reads the codes out of it.
                tcs.TrySetResult(_pcpos.Response.GetParsedResp(raw));
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }

        /// <summary>
        /// A reply that arrived with nobody waiting for it. Parsed the same
        /// way the live path parses it, because the codes in it are exactly
        /// what is needed when reconciling.
        /// </summary>
        private void LogLateReplyFrom(PCPOS instance, string raw)
        {
            try
            {
                // _lastAmount and _lastOrderCode are those of the most recent send, which may not
                // be the transaction this late reply answers.
                PosResult late = PcPosResponseParser.Parse(instance.Response.GetParsedResp(raw), _lastAmount, _lang);
                _log?.Warn(
                    $"{Psp} {_cfg?.Ip}:{_cfg?.Port} LATE reply for amount={_lastAmount} order={_lastOrderCode} " +
                    $"(we had already given up): success={late.Success} trace={late.Reference} " +
                    $"ref={late.TrackingId} msg={late.Message}. If success, the customer WAS charged for an order " +
                    $"the till recorded as failed — reconcile against the reader's own receipt.",
                    null);
            }
            catch (Exception ex) { _log?.Warn($"{Psp} late reply arrived after timeout but could not be parsed", ex); }
        }

        /// <summary>
        /// Detach from a PCPOS instance: its later replies are only logged
        /// as late replies and no longer complete a pending transaction.
        /// </summary>
        private void Detach(PCPOS instance)
        {
            try
            {
                // The old instance keeps a logging-only subscriber, so a reply it delivers after
                // the swap still reaches the reconciliation log.
                instance.GetResponse += (s) => { LogLateReplyFrom(instance, s); };
                // Removing OnResponse means this instance can no longer complete a TCS belonging
                // to the new transport.
                instance.GetResponse -= OnResponse;
            }
            catch (Exception ex)
            {
                _log?.Warn($"{Psp}: detaching the old PCPOS response handler failed (non-fatal)", ex);
            }
        }

        /// <summary>
        /// Discard a transport that must not be trusted — closed after a
        /// transaction that got no reply, rebuilt fresh.
        /// </summary>
        private void RebuildTransport()
        {
            // Order matters: detach, then close the old socket, then create and subscribe the
            // replacement. _initialized is cleared so the next send reapplies Ip, Port and
            // culture.
            PCPOS old = _pcpos;
            Detach(old);                    // before closing, so a late reply is
                                            // still recorded
            PcPosRecovery.CloseTransport(old, _log, $"{Psp}(rebuild)");
            _pcpos = new PCPOS();
            _pcpos.GetResponse += OnResponse;
            _initialized = false;
            _transportPoisoned = false;
            _log?.Info($"{Psp} {_cfg?.Ip}:{_cfg?.Port} transport rebuilt after a transaction that got no reply.");
        }

        /// <summary>
        /// Always returns true; it only copies settings onto the current PCPOS instance and does no
        /// network I/O.
        /// </summary>
        public bool Initialize(PosTerminalConfig t)
        {
            _cfg = t;
            _pcpos.ConnectionType = PCPOS.cnType.Lan;
            _pcpos.Ip = t.Ip;
            _pcpos.Port = t.Port;
            CultureUtil.Apply(_lang);
            _initialized = true;
            return true;
        }

        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest req, CancellationToken ct)
        {
            // Serialised for the whole call. The try/finally guarantees the
            // lock is released on every exit path.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The flag is still set only when the previous send got no definitive reply, for
                // example after cancellation or an exception. Such a transport is replaced before
                // reuse.
                if (_transportPoisoned) { RebuildTransport(); }
                // Requires that Initialize was called once before; otherwise _cfg is null here.
                if (!_initialized) Initialize(_cfg!);
                var tcs = new TaskCompletionSource<string>();
                // Published before send_transaction, so a reply that arrives immediately already
                // has a TCS to complete.
                _responseTcs = tcs;
                _lastAmount = req.Amount;
                _lastOrderCode = req.OrderCode;

                // Set until a definitive reply arrives.
                _transportPoisoned = true;
                try
                {
                    _pcpos.Amount = req.Amount.ToString();
                    // Any reply, even a fast one, completes the TCS on a DLL thread, and the await
                    // below picks it up.
                    _pcpos.send_transaction();

                    // Whether the DLL still holds a connection to the reader
                    // after the send.
                    bool reached = PcPosRecovery.HasTransport(_pcpos, _log, $"{Psp}(post-send)");

                    // Cancellation completes the TCS as cancelled, so the await throws
                    // OperationCanceledException and _transportPoisoned stays true for the next
                    // send.
                    using (ct.Register(() => tcs.TrySetCanceled()))
                    {
                        PosResult resultAfterSend = PcPosResponseParser.Parse(
                            await tcs.Task.ConfigureAwait(false), req.Amount, _lang);

                        // A definitive reply: the reader has answered.
                        _transportPoisoned = false;

                        // The busy wording is used only when the reply was a failure and the
                        // post-send check found no TcpClient. A success is never relabelled.
                        if (!reached && !resultAfterSend.Success)
                        {
                            _log?.Warn(
                                $"{Psp} {_cfg?.Ip}:{_cfg?.Port} amount={req.Amount} — no connection to the " +
                                $"reader; it is still holding the previous transaction. Reported as busy, device untouched.",
                                null);
                            resultAfterSend.Message = Pos.PosStrings.Get(Pos.PosMsg.ReaderBusy, _lang);
                        }

                        if (resultAfterSend.Success) _initialized = true;
                        return resultAfterSend;
                    }
                }
                catch (OperationCanceledException)
                {
                    return new PosResult { Success = false, Message = Pos.PosStrings.Get(Pos.PosMsg.CancelRequest, _lang), Amount = PosHelpers.AddCommaToNumber(req.Amount) };
                }
                catch (Exception ex)
                {
                    _log?.Error($"{Psp} transaction", ex);
                    return new PosResult { Success = false, Message = ex.Message, Amount = PosHelpers.AddCommaToNumber(req.Amount) };
                }
                finally
                {
                    // Cleared on every exit, so a reply arriving after this point is logged as
                    // late instead of completing a finished transaction.
                    _responseTcs = null;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Online is always null for this driver.
        /// </summary>
        public PosStatus GetStatus()
        {
            // The DLL has no cheap ping, so the honest answer is "unknown".
            return new PosStatus { Online = null };
        }

        public void Dispose()
        {
            // Only an idle driver lets go of its transport; a running charge still owns it.
            if (!PosDriverLock.DisposeIfIdle(_lock)) return;
            _pcpos.GetResponse -= OnResponse;
            PcPosRecovery.CloseTransport(_pcpos, _log, $"{Psp}(dispose)");
        }
    }
}
