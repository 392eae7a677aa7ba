/*
 * Plain data record for one caller-id event on a numbered line of a device, holding call state,
 * timing, logging type and an optional recording file.
 */
using System;

namespace TelviZo.CallerId
{
    // A caller-id record.
    public sealed class CallerId
    {
        public int line_id { get; set; }
        public int device_id { get; set; }
        public string phone_number { get; set; }
        public string tel_status { get; set; }
        public int count_ring { get; set; }
        public bool isAnswring { get; set; }
        public bool line_status { get; set; }
        /// <summary>
        /// Nullable so a record can carry no answer time, while timestamp always holds a value.
        /// </summary>
        public DateTime? answerTime { get; set; }
        public CallerIdEventType event_type { get; set; }
        public CallLogType log_type { get; set; }
        public int duration_seconds { get; set; }
        public DateTime timestamp { get; set; }
        public string dial_number { get; set; }
        public string recording_file { get; set; }
    }
}
