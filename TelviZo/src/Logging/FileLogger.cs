/*
 * Appends timestamped lines to one file per local day, opening and closing the file on each write
 * under a lock, so concurrent writes from this instance don't interleave. The constructor creates
 * the directory and deletes day files older than the retention window. That happens only once, so
 * files are not pruned while the process keeps running. Every failure is swallowed, so logging
 * never throws into the caller.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelviZo.Logging
{
    /// <summary>
    /// Simple file logger used by the Bridge. Writes lines to
    /// bridge-YYYY-MM-DD.log in the given directory. Thread-safe.
    /// </summary>
    public sealed class FileLogger : ILog
    {
        private readonly object _gate = new object();
        private readonly string _logDir;
        private readonly int    _retentionDays;

        public bool DebugEnabled { get; set; }

        public FileLogger(string logDir, bool debugEnabled = false, int retentionDays = 30)
        {
            _logDir        = logDir;
            DebugEnabled   = debugEnabled;
            _retentionDays = retentionDays;

            try
            {
                System.IO.Directory.CreateDirectory(_logDir);
                // Pruning happens only here, at construction.
                PruneOld();
            }
            catch { /* never let the logger crash the host */ }
        }

        public void Info(string message)               => Write("INFO",  message, null);
        public void Warn(string message, Exception ex = null)  => Write("WARN",  message, ex);
        public void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        public void Debug(string message)
        {
            if (DebugEnabled) Write("DEBUG", message, null);
        }

        private string CurrentFile()
        {
            // The name is recomputed on every write from the local date, so output moves to a new
            // file at local midnight.
            return System.IO.Path.Combine(_logDir,
                "bridge-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
        }

        private void Write(string level, string message, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append(" [").Append(level).Append("] ").Append(message);
                if (ex != null)
                {
                    // Only the outer exception's type, message and stack trace are written; inner
                    // exceptions are not.
                    sb.Append(Environment.NewLine).Append("    ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                    sb.Append(Environment.NewLine).Append(ex.StackTrace);
                }

                lock (_gate)
                {
                    // AppendAllText opens, appends and closes the file on each call, so the file
                    // is never held open between writes.
                    System.IO.File.AppendAllText(CurrentFile(), sb.AppendLine().ToString());
                }
            }
            catch { /* swallow */ }
        }

        private void PruneOld()
        {
            try
            {
                // With 30 days of retention, a file is deleted only when its date is strictly
                // earlier than today minus 30 days; a file dated exactly on the cutoff is kept.
                var cutoff = DateTime.Now.Date.AddDays(-_retentionDays);
                foreach (var f in System.IO.Directory.GetFiles(_logDir, "bridge-*.log"))
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(f);
                    // expected: bridge-YYYY-MM-DD
                    if (DateTime.TryParseExact(name.Length > 7 ? name.Substring(7) : null,
                        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) &&
                        date < cutoff)
                    {
                        try { System.IO.File.Delete(f); } catch { }
                    }
                }
            }
            catch { /* swallow */ }
        }
    }
}
