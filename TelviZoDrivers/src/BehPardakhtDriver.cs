/*
 * Charges a Mellat terminal over TCP/IP through the POS_PC_v3 Transaction object. Initialize fills
 * a per-instance Connection, writes the static POS_IpPort and builds the Transaction from that
 * connection. SendTransactionAsync repeats the address writes before each charge, calls
 * Debits_Goods_And_Service and passes the Result to BehPardakhtMapper. Two locks nest: the
 * per-instance semaphore queues charges on one driver, and the static IpPortGate is held from the
 * address write until the charge returns, so no instance can move the shared POS_IpPort
 * mid-charge.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using POS_PC_v3;
using TelviZo.Logging;
using TelviZo.Pos;
using TelviZo.Pos.Mappers;

namespace TelviZo.Drivers
{
    // BEH PARDAKHT (Mellat) brand - POS_PC_v3.Transaction: set the static connection-type +
    // POS_IpPort first, then `new Transaction(connection)`, then Debits_Goods_And_Service(...) -> Result.
    public sealed class BehPardakhtDriver : IPosDriver
    {
        private Transaction _transaction; // created lazily on the first Initialize
        private Transaction.Connection _connection;
        private readonly ILog _log;
        private readonly string _lang;

        private PosTerminalConfig _cfg;
        private bool _initialized;

        // One POS LAN connection per terminal; serialize per IP in-process.
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        // POS_IpPort is static, so every driver instance writes it and charges against it under
        // this one lock: another terminal cannot move it while a charge is using it.
        private static readonly object IpPortGate = new object();

        public BehPardakhtDriver(ILog log, string lang) { _log = log; _lang = lang; }

        public string Psp { get { return "BEH_PARDAKHTE_MELLAT"; } }

        public bool Initialize(PosTerminalConfig t)
        {
            _cfg = t;
            CultureUtil.Apply(_lang);
            if (_connection == null) _connection = new Transaction.Connection();

            try
            {
                Transaction.Connection.POSPC_CommunicationType = "TCP/IP";
                _connection.CommunicationType = "TCP/IP";
                _connection.POSPC_TCPCOMMU_SocketRecTimeout = 99000;
                // Convert.ToInt16 throws for a port above 32767, and the catch below turns that
                // into a false return.
                _connection.POS_PORTtcp = Convert.ToInt16(t.Port);
                _connection.POS_IP = t.Ip;

                // Charges call Initialize while already holding IpPortGate. Monitor locks are
                // reentrant on the same thread, so this nested lock does not block.
                lock (IpPortGate)
                    Transaction.Connection.POS_IpPort = new Transaction.Connection.TcpIpInfo
                    {
                        IP = t.Ip,
                        PORT = Convert.ToInt16(t.Port),
                        ReadTimeout = 99000
                    };

                _transaction = new Transaction(_connection);
                _initialized = true;
                return true;
            }
            catch (Exception) { _initialized = false; return false; }
        }

        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest req, CancellationToken ct)
        {
            // A token cancelled during the wait throws here, before the try, so the semaphore is
            // released only when it was actually acquired.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    // POS_IpPort stays this terminal's from its write until the charge returns.
                    Monitor.Enter(IpPortGate);
                    try
                    {
                        // The first charge builds the connection. If Initialize was never called,
                        // _cfg is null, Initialize fails inside its try, and the charge reports
                        // Disconnected.
                        if (!_initialized)
                        {
                            if (!Initialize(_cfg))
                                return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.Disconnected, _lang) };
                        }
                        else
                        {
                            // Later charges rewrite the address because another instance may have
                            // set the static POS_IpPort since this one's last charge.
                            _connection.POS_PORTtcp = Convert.ToInt16(_cfg.Port);
                            _connection.POS_IP = _cfg.Ip;
                            Transaction.Connection.POS_IpPort = new Transaction.Connection.TcpIpInfo
                            {
                                IP = _cfg.Ip,
                                PORT = Convert.ToInt16(_cfg.Port),
                                ReadTimeout = 99000
                            };
                        }

                        // Defensive: if _transaction is null, retry.
                        if (_transaction == null && !Initialize(_cfg))
                            return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.NotInitialized, _lang) };

                        string oc = req.OrderCode.ToString();
                        // Order codes shorter than four characters are raised by 10000, so 42 is
                        // sent as 10042 while 1234 stays 1234. The unpadded code still goes in the
                        // second argument.
                        if (oc.Length < 4) oc = (10000 + req.OrderCode).ToString();

                        Result r = _transaction.Debits_Goods_And_Service(
                            "0", req.OrderCode.ToString(), "1", req.Amount.ToString(), oc, "shop.example", "0");

                        if (r == null)
                            return new PosResult { Success = false, Message = PosStrings.Get(PosMsg.Disconnected, _lang) };

                        // Casting to the enum and calling ToString gives the member name, or the
                        // plain number when the code is not a defined member.
                        string returnCode = ((Result.return_codes)r.ReturnCode).ToString();

                        _log?.Info($"MELLAT {_cfg?.Ip}:{_cfg?.Port} amount={req.Amount} -> {returnCode} " +
                                   $"trace={r.TraceNumber} account={r.AccountNo}");

                        // Null trace, account and terminal strings become empty before mapping.
                        return BehPardakhtMapper.Map(
                            returnCode, r.TraceNumber ?? string.Empty, r.AccountNo ?? string.Empty, r.TerminalNo ?? string.Empty, r.PAN,
                            r.TransactionDate, r.TransactionTime, req.Amount, _lang);
                    }
                    catch (Exception ex)
                    {
                        _log?.Error("BehPardakht transaction", ex);
                        // Any exception from the SDK calls returns a failed result carrying its
                        // message, and the finally still releases IpPortGate.
                        return new PosResult { Success = false, Message = ex.Message };
                    }
                    finally { Monitor.Exit(IpPortGate); }
                }, ct).ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }

        public PosStatus GetStatus()
        {
            return new PosStatus { Online = null };
        }

        public void Dispose()
        {
            // Only the per-instance lock is passed to PosDriverLock.DisposeIfIdle; the static gate
            // and POS_IpPort are left as they are.
            PosDriverLock.DisposeIfIdle(_lock);
        }
    }
}
