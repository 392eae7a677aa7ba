/*
 * Tracks elapsed wall-clock time against a millisecond timeout and reports expiry only while
 * started.
 */
using System;

namespace Timing
{
    class TransactionTimer
    {
        private bool isRunning;
        private long timeoutMs;
        private DateTime startTime;
        public long TimeoutMs { get { return timeoutMs; } set { timeoutMs = value; } }
        public TransactionTimer(long timeout) { timeoutMs = timeout; isRunning = false; }
        public TransactionTimer() { isRunning = false; }
        public void Start(){ isRunning = true; startTime = System.DateTime.Now; }
        public void Stop(){ isRunning = false; }
        /// <summary>
        /// A stopped timer never reports expiry, however long ago it started.
        /// </summary>
        public bool IsExpired() { return isRunning && ElapsedMilliseconds() > timeoutMs; }
        public bool IsRunning() { return isRunning; }
        public long ElapsedMilliseconds() { return (long)(System.DateTime.Now - startTime).TotalMilliseconds; }
        /// <summary>
        /// Floors at 1 ms, so with a 5000 ms timeout and 5200 ms elapsed it returns 1 rather than
        /// -200.
        /// </summary>
        public long RemainingMilliseconds() { TimeSpan elapsed = System.DateTime.Now - startTime; long remaining = TimeoutMs - (long)elapsed.TotalMilliseconds; if (remaining < 1) remaining = 1; return remaining; }
    }
}
