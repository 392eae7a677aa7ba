using System;

namespace TelviZo.Logging
{
    /// <summary>The bridge's logging surface; FileLogger writes it to a daily file.</summary>
    public interface ILog
    {
        void Info(string message);
        void Warn(string message, Exception ex = null);
        void Error(string message, Exception ex = null);
        void Debug(string message);
    }
}
