/*
 * Names the results a point-of-sale operation can report: card and terminal rejections,
 * cancellation, success, and connection or reader faults.
 */
namespace TelviZo.Pos
{
    public enum PosMsg
    {
        /// <summary>
        /// No values are assigned, so members number from zero in order; FailureToCommunicate is 0,
        /// and inserting a member renumbers every later one.
        /// </summary>
        FailureToCommunicate,
        InsufficientInventory,
        CardExpired,
        CardPasswordWrong,
        CardInvalid,
        UnauthorizedTransaction,
        TerminalNotAuthorized,
        AmountOverLimit,
        PasswordEntriesExceeded,
        CancelRequest,
        TransactionInvalid,
        SuccessPayment,
        ErrorOther,
        Busy,
        SocketDisconnected,
        NotSuccess,
        NotInitialized,
        Disconnected,
        DisconnectedRetryFailed,
        TerminalNotFound,
        StaleDeviceResult,
        ReaderBusy,
        ReaderUnreachable,
        ReaderReplyUnreadable
    }
}
