using System;
using System.Threading;
using System.Threading.Tasks;
using PosInterface;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Pos.Mappers;

namespace TelviZo.Drivers
{
    // AP brand — PosInterface.SendInfo over LAN: InitializeLANSend(ip, port) then DoPayment(...)
    // -> PaymentResult ({ DateTime, RRN, PaymentAmount, ErrorCode, Stan, TerminalId }).
    public sealed class ApDriver : IPosDriver, IPosAbortable
    {
        /// <summary>
        /// Kept across Initialize calls, so every later InitializeLANSend and listener release
        /// works on the same SendInfo.
        /// </summary>
        private SendInfo _sendInfo; // created lazily on the first Initialize
        private readonly ILog _log;
        private readonly string _lang;

        private PosTerminalConfig _cfg;
        private bool _initialized;

        // Set once an approved reply echoed exactly the requested amount.
        internal static volatile bool AmountEchoMatches;

        // One POS LAN link per terminal; serialize per IP in-process.
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        public ApDriver(ILog log, string lang) { _log = log; _lang = lang; }

        public string Psp { get { return "AP"; } }

        public bool Initialize(PosTerminalConfig t)
        {
            _cfg = t;
            CultureUtil.Apply(_lang);
            if (_sendInfo == null) _sendInfo = new SendInfo();

            try
            {
                // AP charges need only the IP and port.
                _sendInfo.InitializeLANSend(t.Ip, t.Port);
                _sendInfo.IpAdressStr = t.Ip;
                _sendInfo.PortNumber = t.Port;
                _initialized = true;
                return true;
            }
            catch (Exception) { _initialized = false; return false; }
        }

        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest req, CancellationToken ct)
        {
            // If ct fires while waiting, WaitAsync throws before the try, so Release is skipped
            // for a lock that was never taken.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // DoPayment blocks, so it runs on a pool thread; a token cancelled before the task
                // starts makes the await throw, and the outer finally still releases the lock.
                return await Task.Run(() =>
                {
                    try
                    {
                        // Culture is per thread, and this pool thread has not had it applied yet.
                        CultureUtil.Apply(_lang);
                        // Re-handshake whenever the driver isn't initialized.
                        if (!_initialized)
                        {
                            if (!Initialize(_cfg))
                                return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.Disconnected, _lang) };
                        }
                        else
                        {
                            // The LAN link is set up again before every charge, not just the
                            // first; a throw here becomes a failed result through the catch below.
                            _sendInfo.InitializeLANSend(_cfg.Ip, _cfg.Port);
                            _sendInfo.IpAdressStr = _cfg.Ip;
                            _sendInfo.PortNumber = _cfg.Port;
                        }

                        // Release any listener left behind by an earlier aborted sale.
                        PosLanRecovery.ReleaseListener(_sendInfo, _log, "AP(pre-send)");

                        // Clear a result left by an earlier transaction so the reply we keep
                        // belongs to THIS request.
                        PaymentResult orphan = PosLanRecovery.ClearFinalResult(_sendInfo, _log, "AP(pre-send)") as PaymentResult;
                        if (orphan != null)
                            _log?.Warn($"AP {_cfg?.Ip}:{_cfg?.Port} discarded an ORPHAN result left by an earlier " +
                                       $"transaction (amount={orphan.PaymentAmount} rrn={orphan.RRN} stan={orphan.Stan} " +
                                       $"code={orphan.ErrorCode}) before sending amount={req.Amount}. That earlier charge " +
                                       "may have really been made — check the reader's own receipt log.");

                        // The timing covers only the DoPayment call and is used just for the log
                        // line.
                        DateTime dpSentUtc = DateTime.UtcNow;
                        PaymentResult r = _sendInfo.DoPayment(req.Amount, string.Empty, default(DateTime));
                        long sdkMs = (long)(DateTime.UtcNow - dpSentUtc).TotalMilliseconds;

                        if (r == null)
                        {
                            _log?.Warn($"AP {_cfg?.Ip}:{_cfg?.Port} amount={req.Amount} -> null result after {sdkMs}ms");
                            return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.Disconnected, _lang) };
                        }

                        _log?.Info($"AP {_cfg?.Ip}:{_cfg?.Port} amount={req.Amount} -> code={r.ErrorCode} " +
                                   $"rrn={r.RRN} stan={r.Stan} amt={r.PaymentAmount} in {sdkMs}ms; " +
                                   $"msg={r.ErrorMsg}");

                        // Only an APPROVED reply whose echoed amount EXACTLY equals the request
                        // marks the echo as matching. A mismatch is logged but not refused.
                        if (r.ErrorCode == 0 && r.PaymentAmount > 0)
                        {
                            // Both sides are compared as raw numbers, e.g. a request of 120000 and
                            // an echo of 120000 sets the flag, while an echo of 1200000 only logs
                            // a warning.
                            if (r.PaymentAmount == req.Amount)
                            {
                                AmountEchoMatches = true;
                            }
                            else
                            {
                                _log?.Warn($"AP {_cfg?.Ip}:{_cfg?.Port} amount echo MISMATCH: asked {req.Amount}, the " +
                                           $"device reported {r.PaymentAmount} (rrn={r.RRN} stan={r.Stan}). " +
                                           $"Either this reply belongs to another transaction, or this firmware reports the " +
                                           $"amount in a different unit. echoEverMatched={AmountEchoMatches}. Not refused — " +
                                           $"PosStaleGuard is what refuses a repeated receipt.");
                            }
                        }

                        // The requested amount is passed on, not r.PaymentAmount, so the result
                        // carries what was asked even when the echo differed.
                        return ApMapper.Map(r.DateTime, r.RRN.ToString(), r.ErrorCode, r.TerminalId.ToString(),
                            r.Stan.ToString(), r.ErrorMsg ?? string.Empty, req.Amount);
                    }
                    catch (Exception ex)
                    {
                        _log?.Error("AP transaction", ex);
                        // The finally below still runs, so the listener is released on failure
                        // too.
                        return new PosResult { Success = false, Message = ex.Message };
                    }
                    finally
                    {
                        // Do not leave a listener for the next request to inherit.
                        PosLanRecovery.ReleaseListener(_sendInfo, _log, "AP(post-send)");
                    }
                }, ct).ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }

        public void AbortPending()
        {
            // Takes no lock, so it can run while a timed-out charge still holds _lock.
            bool released = PosLanRecovery.ReleaseListener(_sendInfo, _log, "AP(abort)");
            _log?.Info($"AP {_cfg?.Ip}:{_cfg?.Port} abort after timeout — listener released={released}");
        }

        public PosStatus GetStatus()
        {
            // Online stays null because no probe is made; callers cannot read it as offline.
            return new PosStatus { Online = null };
        }

        // Release the listener only when no charge holds the driver lock.
        public void Dispose()
        {
            // While a charge holds the lock, nothing is released here; that charge's post-send
            // finally releases the listener itself.
            if (!PosDriverLock.DisposeIfIdle(_lock)) return; // a charge owns this SDK object
            PosLanRecovery.ReleaseListener(_sendInfo, _log, "AP(dispose)");
        }
    }
}
