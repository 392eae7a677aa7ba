/*
 * Runs IRAN KISH sales through one TotalPOS Total instance and maps each JSON reply with
 * IranKishMapper. Initialize configures the instance from the terminal config.
 * SendTransactionAsync queues charges on a per-instance semaphore, initializes on demand, calls
 * Sale on a pool thread and parses the returned string. When the instance throws
 * ObjectDisposedException, the driver replaces it, initializes the new one with the last config
 * and retries the sale once. Other exceptions become failed results carrying their messages.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Kiccc.Ing.PcPos.Core;
using Kiccc.Ing.PcPos.TotalPOS;
using Newtonsoft.Json;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Pos.Mappers;

namespace TelviZo.Drivers
{
    // IRAN KISH brand — TotalPOS.Total whose Sale result is a JSON string shaped IranKishResponse.
    // Holds a reusable Total() instance and recovers by rebuilding it once if it got disposed.
    public sealed class IranKishDriver : IPosDriver
    {
        private readonly ILog _log;
        private readonly string _lang;

        private PosTerminalConfig _cfg;
        private bool _initialized;
        /// <summary>
        /// Created with the driver and replaced only after it reports being disposed, so Initialize
        /// always configures whichever instance is current.
        /// </summary>
        private Total _tcpDriver = new Total();

        // One POS LAN connection per terminal; serialize per IP in-process.
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        public IranKishDriver(ILog log, string lang) { _log = log; _lang = lang; }

        public string Psp { get { return "IRAN_KISH"; } }

        public bool Initialize(PosTerminalConfig t)
        {
            // _cfg is kept even when initialization fails, so a later charge retries with the same
            // config.
            _cfg = t;
            try
            {
                _tcpDriver.InitiateService(t.SerialNumber, t.MerchantCode, t.TerminalNumber, t.Ip, t.Port, 200);
                _initialized = true;
                return true;
            }
            catch (Exception) { _initialized = false; return false; }
        }

        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest req, CancellationToken ct)
        {
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        // Initialize runs only while the driver is not initialized; once it
                        // succeeds, later charges reuse the configured instance.
                        if (!_initialized && !Initialize(_cfg))
                            return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.Disconnected, _lang) };
                        return ParseResponse(((IntractingCore)_tcpDriver).Sale(req.Amount.ToString()), req.Amount);
                    }
                    catch (ObjectDisposedException)
                    {
                        _initialized = false;
                        _tcpDriver = new Total();
                        if (Initialize(_cfg))
                        {
                            // A failure on this single retry is reported as
                            // DisconnectedRetryFailed with its message, and no third attempt is
                            // made.
                            try { return ParseResponse(((IntractingCore)_tcpDriver).Sale(req.Amount.ToString()), req.Amount); }
                            catch (Exception retryEx) { return new PosResult { Success = false, Message = string.Format(PosStrings.Get(PosMsg.DisconnectedRetryFailed, _lang), retryEx.Message) }; }
                        }
                        return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.NotInitialized, _lang) };
                    }
                    catch (Exception ex)
                    {
                        // Includes the inner exception's message when there is one and otherwise
                        // leaves that part empty. Nothing is logged on this path.
                        return new PosResult { Success = false, Message = string.Format("Exception : {0}\r\nInner Exception : {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty) };
                    }
                }, ct).ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }

        private PosResult ParseResponse(string json, int amount)
        {
            // Deserialization and mapping errors propagate to the caller's catch blocks and become
            // failed results.
            IranKishResponse m = JsonConvert.DeserializeObject<IranKishResponse>(json);
            return IranKishMapper.Map(m, amount);
        }

        public PosStatus GetStatus()
        {
            return new PosStatus { Online = null };
        }

        public void Dispose()
        {
            PosDriverLock.DisposeIfIdle(_lock);
        }
    }
}
