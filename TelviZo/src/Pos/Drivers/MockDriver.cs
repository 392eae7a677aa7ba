/*
 * Implements IPosDriver without hardware. Initialize stores the terminal config unless its IP is
 * "fail", and SendTransactionAsync optionally waits, then approves or declines by amount, building
 * its identifiers from the order code. GetStatus always reports online, along with the UTC time of
 * the last transaction that got past the delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelviZo.Pos.Drivers
{
    /// <summary>Deterministic test driver. Approves everything except amounts divisible by 7.</summary>
    public sealed class MockDriver : IPosDriver
    {
        private PosTerminalConfig _cfg;
        private DateTime? _lastSeen;
        private readonly int _delayMs;

        public MockDriver(string psp, int delayMs = 0)
        {
            Psp      = psp;
            _delayMs = delayMs;
        }

        public string Psp { get; }

        public bool Initialize(PosTerminalConfig terminal)
        {
            // "fail" as the IP is used by tests for the failure path.
            if (string.Equals(terminal?.Ip, "fail", StringComparison.OrdinalIgnoreCase)) return false;
            _cfg = terminal;
            return true;
        }

        public async Task<PosResult> SendTransactionAsync(PosTransactionRequest request, CancellationToken ct)
        {
            // The delay observes ct, so cancelling during the wait throws before _lastSeen is
            // updated.
            if (_delayMs > 0) await Task.Delay(_delayMs, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            _lastSeen = DateTime.UtcNow;

            // An amount of 0 is also declined, since 0 % 7 == 0. For example, 14000 is declined
            // and 14001 approved.
            if (request.Amount % 7 == 0)
            {
                return new PosResult
                {
                    Success = false,
                    Message = "Mock decline",
                    Amount  = PosHelpers.AddCommaToNumber(request.Amount, null),
                    Raw     = new { mock = true, declined = true }
                };
            }

            // The order code is used, or the amount when the order code is 0. Amount 5000 with
            // orderCode 0 gives TrackingId "MK5000" and Reference "RF5000".
            var stan = (request.OrderCode == 0 ? request.Amount : request.OrderCode).ToString();
            return new PosResult
            {
                Success       = true,
                Message       = "OK",
                TrackingId    = "MK" + stan,
                Reference     = "RF" + stan,
                TerminalId    = _cfg?.TerminalNumber ?? _cfg?.Id.ToString(),
                SerialNo      = _cfg?.SerialNumber ?? "",
                Date          = "1403/01/01",
                Time          = "12:00",
                CardNumber    = "****-****-****-****",
                Amount        = PosHelpers.AddCommaToNumber(request.Amount, null),
                Raw           = new { mock = true }
            };
        }

        public PosStatus GetStatus() => new PosStatus { Online = true, LastSeen = _lastSeen };

        public void Dispose() { }
    }
}
