/*
 * Charges a LAN payment terminal through the library's PcPosFactory, one request at a time behind
 * a single semaphore. Initialize checks the config, normalises the terminal number and sets up the
 * factory. SendTransactionAsync sets the factory up again before each purchase, on a thread-pool
 * thread. A null reply is sorted with SepRecovery into possibly sent, which is reported as
 * unreadable, or not sent, which is reported as unreachable or not initialised. A real reply goes
 * through SepMapper. GetStatus runs a connection test only when the semaphore is free. The last
 * success time and last error are kept for status reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Pos.Mappers;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;

namespace TelviZo.Drivers
{
    /// <summary>
    /// Sep driver, using the Sep PC-POS library directly (LAN only).
    /// </summary>
    public sealed class SepDriver : IPosDriver
    {
        /// <summary>
        /// Null when the constructor threw. Initialize and SendTransactionAsync then report failure
        /// without using it.
        /// </summary>
        private readonly PcPosFactory? _factory;
        private readonly ILog? _log;
        private readonly string _lang;
        private PosTerminalConfig? _cfg;
        /// <summary>
        /// UTC time of the last real reply or successful connection test. _lastError below holds
        /// the last failure text and is cleared by a real reply.
        /// </summary>
        private DateTime? _lastSeen;
        private string? _lastError;

        // Serialise transactions so we never have two in flight against a
        // single-tasking terminal. SemaphoreSlim because the lock must span
        // an await — released in the finally block.
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Empty means the purchase is sent without a terminal number. Initialize sets it from the
        /// normalised configured value.
        /// </summary>
        private string _terminalNumber = string.Empty;

        public SepDriver(ILog? log, string lang)
        {
            _log = log; _lang = lang;
            try { _factory = new PcPosFactory(); }
            catch (Exception ex) { _log?.Error("Sep factory ctor", ex); }
        }

        public string Psp => "SEP";

        /// <summary>
        /// Stores the config before any check, so SendTransactionAsync still has it even when this
        /// returns false. Returns false with no factory, a blank IP, or an IP that SetLan refuses.
        /// Exceptions are logged, stored in _lastError, and also give false.
        /// </summary>
        public bool Initialize(PosTerminalConfig t)
        {
            _cfg = t;
            try
            {
                if (_factory == null) return false;
                if (string.IsNullOrWhiteSpace(t.Ip)) return false;  // SEP is LAN-only
                // The terminal number must be at most 8 digits; normalize it
                // here and log, rather than handing the DLL an invalid value.
                string? tn = PosHelpers.NormalizeSepTerminalNumber(t.TerminalNumber);
                if (tn == null)
                {
                    _terminalNumber = string.Empty;
                    _log?.Warn(
                        $"SEP {t.Ip} terminal {t.Id}: terminal_number \"{t.TerminalNumber}\" is not ≤8 digits; " +
                        $"sending charges WITHOUT a terminal number (field 41 omitted) — the DLL would otherwise " +
                        $"connect, leave the socket open, and return null. Fix the value in the POS terminal settings.",
                        null);
                }
                else
                {
                    _terminalNumber = tn;
                    if (tn != (t.TerminalNumber ?? string.Empty))
                        _log?.Info($"SEP {t.Ip} terminal {t.Id}: terminal_number \"{t.TerminalNumber}\" normalized to \"{tn}\".");
                }
                if (!_factory.SetLan(t.Ip)) return false;
                _factory.Initialization(ResponseLanguage.EN, 10, AsyncType.Sync);
                return true;
            }
            catch (Exception ex) { _log?.Error("Sep initialize", ex); _lastError = ex.Message; return false; }
        }

        /// <summary>
        /// The token cancels only the wait for the lock and a Task.Run that has not started yet.
        /// Once the library call is running, it finishes on its own and holds the lock until then.
        /// </summary>
        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest req, CancellationToken ct)
        {
            // The SEP library call is blocking, so it runs on a thread-pool
            // thread while the driver lock is held.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    string who = $"SEP {_cfg?.Ip} terminal {_cfg?.Id}";
                    try
                    {
                        if (_factory == null || _cfg == null) return new PosResult { Success = false, Message = Pos.PosStrings.Get(Pos.PosMsg.NotInitialized, _lang) };
                        // SetLan and Initialization are repeated before every purchase, rather
                        // than relying on the state left by Initialize or GetStatus.
                        if (!_factory.SetLan(_cfg.Ip)) return new PosResult { Success = false, Message = Pos.PosStrings.Get(Pos.PosMsg.NotInitialized, _lang) };
                        _factory.Initialization(ResponseLanguage.EN, 10, AsyncType.Sync);

                        // The elapsed time is used only in the log lines below.
                        DateTime t0 = DateTime.UtcNow;
                        var sepResult = _factory.PcStarterPurchase(req.Amount.ToString(), string.Empty, req.OrderCode.ToString(), string.Empty, _terminalNumber);
                        long ms = (long)(DateTime.UtcNow - t0).TotalMilliseconds;

                        if (sepResult == null)
                        {
                            // The DLL returned nothing: either it never sent, or the
                            // device answered with something it could not decode.
                            bool? failedBeforeSend = SepRecovery.FailedBeforeSend(_factory, _log);
                            // A null from either check is logged as unknown. An unknown
                            // failedBeforeSend counts as possibly sent, so only a definite true
                            // reaches the not-sent branch.
                            bool? alive = SepRecovery.IsConnected(_factory, _log);
                            _log?.Warn(who + $" amount={req.Amount} order={req.OrderCode} -> DLL returned null after " +
                                $"{ms}ms (failedBeforeSend={(failedBeforeSend?.ToString() ?? "unknown")}, " +
                                $"channelConnected={(alive?.ToString() ?? "unknown")}).",
                                null);

                            // The request was sent, or may have been, so the transaction may have
                            // been approved — report the reply as unreadable, not declined.
                            if (failedBeforeSend != true)
                            {
                                _lastError = "unreadable reply";
                                return new PosResult
                                {
                                    Success = false,
                                    Message = Pos.PosStrings.Get(Pos.PosMsg.ReaderReplyUnreadable, _lang),
                                    Amount = PosHelpers.AddCommaToNumber(req.Amount),
                                };
                            }

                            // Close our side unless the channel is known to be down.
                            if (alive != false)
                                SepRecovery.DropConnection(_factory, _log, who);

                            // Example: alive false gives "connect failed" and the unreachable
                            // message with the IP. Alive true or unknown first drops the
                            // connection, then gives "DLL refused to send" and the not-initialised
                            // message.
                            _lastError = alive == false ? "connect failed" : "DLL refused to send";
                            return new PosResult
                            {
                                Success = false,
                                Message = alive == false
                                    ? string.Format(Pos.PosStrings.Get(Pos.PosMsg.ReaderUnreachable, _lang), _cfg.Ip)
                                    : Pos.PosStrings.Get(Pos.PosMsg.NotInitialized, _lang),
                                Amount = PosHelpers.AddCommaToNumber(req.Amount),
                            };
                        }

                        // Any non-null reply counts as contact, even when the mapped result is a
                        // decline.
                        _lastSeen = DateTime.UtcNow;
                        _lastError = null;

                        // Success and message come from SepMapper's reading of the response code
                        // and description. The requested amount is passed through into the result.
                        var mapped = SepMapper.Map(sepResult.ResponseCode, sepResult.RRN, sepResult.TraceNumber,
                            sepResult.TerminalId, sepResult.SerialId, sepResult.CreatedDateTime,
                            sepResult.CardNumberMask, sepResult.ResponseDescription, req.Amount);

                        _log?.Info(who + $" amount={req.Amount} order={req.OrderCode} tn={_terminalNumber} -> " +
                            $"code={sepResult.ResponseCode} success={mapped.Success} rrn={sepResult.RRN} trace={sepResult.TraceNumber} " +
                            $"in {ms}ms; msg={sepResult.ResponseDescription}");

                        return mapped;
                    }
                    catch (Exception ex)
                    {
                        _log?.Error(who + " transaction threw", ex);
                        _lastError = ex.Message;
                        // After an exception the connection is dropped only when it is known to be
                        // open. Unlike the null-reply path, an unknown state is left alone.
                        if (SepRecovery.IsConnected(_factory, _log) == true)
                            SepRecovery.DropConnection(_factory, _log, who);
                        return new PosResult { Success = false, Message = ex.Message, Amount = PosHelpers.AddCommaToNumber(req.Amount) };
                    }
                }, ct).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        public PosStatus GetStatus()
        {
            // If a transaction is in flight, report last-known state rather
            // than queuing behind it.
            if (!_lock.Wait(0))
            {
                return new PosStatus { Online = null, LastSeen = _lastSeen, LastError = _lastError };
            }
            try
            {
                // Sets up the factory the same way a transaction does, then treats any non-null
                // ConnectionTest reply as online and stamps _lastSeen. Having no config, or an IP
                // that SetLan refuses, gives Online false.
                if (_cfg != null && _factory!.SetLan(_cfg.Ip))
                {
                    _factory.Initialization(ResponseLanguage.EN, 10, AsyncType.Sync);
                    bool ok = _factory.ConnectionTest() != null;
                    if (ok) _lastSeen = DateTime.UtcNow;
                    return new PosStatus { Online = ok, LastSeen = _lastSeen, LastError = _lastError };
                }
                return new PosStatus { Online = false, LastSeen = _lastSeen, LastError = _lastError };
            }
            catch (Exception ex)
            {
                // This error is returned as LastError but not stored in _lastError.
                return new PosStatus { Online = false, LastSeen = _lastSeen, LastError = ex.Message };
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Only the semaphore is handed to PosDriverLock. The factory is not released here.
        /// </summary>
        public void Dispose() => PosDriverLock.DisposeIfIdle(_lock);
    }
}
