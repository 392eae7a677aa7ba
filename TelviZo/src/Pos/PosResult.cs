namespace TelviZo.Pos
{
    /// <summary>
    /// Normalised outcome of a POS operation, as handed back to the API.
    /// </summary>
    public sealed class PosResult
    {
        /// <summary>
        /// Set by the mappers from each provider's own success code; false also covers timeout,
        /// cancellation, a busy reader and a screened stale reply.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }

        // Transaction fields (null when n/a).
        public string TrackingId { get; set; }   // STAN
        public string Reference { get; set; }   // RRN
        public string TerminalId { get; set; }
        public string SerialNo { get; set; }
        public string Date { get; set; }         // yyyy/MM/dd
        public string Time { get; set; }         // HH:mm:ss
        public string CardNumber { get; set; }
        /// <summary>
        /// Built from the request's integer amount, not the device reply, so a stale reply still
        /// shows what was asked.
        /// </summary>
        public string Amount { get; set; }       // comma-formatted

        /// <summary>Untouched driver/native response.</summary>
        public object Raw { get; set; }

        /// <summary>True when no device has been initialised yet.</summary>
        public bool NotInitialized { get; set; }
    }
}
