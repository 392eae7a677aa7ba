using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelviZo.Pos
{
    /// <summary>One PSP's card-reader driver for one terminal, created by a PosService factory.</summary>
    public interface IPosDriver : IDisposable
    {
        string Psp { get; }
        bool Initialize(PosTerminalConfig terminal);
        Task<PosResult> SendTransactionAsync(PosTransactionRequest request, CancellationToken ct);
        PosStatus GetStatus();
    }

    /// <summary>A driver that can give up a call still pending after PosService's timeout.</summary>
    public interface IPosAbortable
    {
        void AbortPending();
    }
}
