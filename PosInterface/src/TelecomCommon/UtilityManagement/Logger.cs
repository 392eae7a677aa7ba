/*
 * Writes timestamped error entries, each followed by a dashed separator line, to a daily text file
 * under C:\bin\ErrorLog through one lazily created shared instance. Every failure, from creating
 * the folder to writing the file, is swallowed.
 */
using System;
using System.IO;

namespace TelecomCommon.UtilityManagement
{
    public class Logger
    {
        private static Logger instance = null;
        private Logger()
        {
        }

        /// <summary>
        /// Creates the instance on first call and returns the same one afterwards.
        /// </summary>
        public static Logger getInstance()
        {
            if (instance == null)
                instance = new Logger();

            return instance;
        }

        /// <summary>
        /// Builds C:\bin\ErrorLog\ErrorLog_ followed by a two-digit year, month and day and .txt,
        /// so each day gets its own file. It creates the folder if needed and returns "" on any
        /// failure, which callers treat as nothing to write.
        /// </summary>
        private string GetLogFileName(string FullPath)
        {
            try
            {
                string LogPath = FullPath + @"bin\ErrorLog";
                if (!System.IO.Directory.Exists(LogPath))
                    System.IO.Directory.CreateDirectory(LogPath);
                
                return LogPath + @"\ErrorLog_" + DateTime.Now.ToString("yyMMdd") + ".txt";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Appends to the day's file, creating it if needed; when no file name could be built,
        /// nothing is written.
        /// </summary>
        public void LogMessage(string message)
        {
            string FullPath = @"C:\";

            try
            {
                string FullName = GetLogFileName(FullPath);

                if (!string.IsNullOrEmpty(FullName))
                {
                    // One writer at a time, and the file is closed even when a write fails.
                    lock (this)
                    using (StreamWriter Log = new StreamWriter(FullName, true))
                    {
                        Log.WriteLine(DateTime.Now.ToString() + "   " + message);
                        Log.WriteLine("------------------------------------------------------------------------");
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Adds the exception's message and stack trace, plus the first inner exception's message
        /// only, to the caller's text. A null exception fails silently like any other error.
        /// </summary>
        public void LogMessage(Exception EX, string message)
        {
            string FullPath = @"C:\";
            try
            {
                string FullName = GetLogFileName(FullPath);

                if (!string.IsNullOrEmpty(FullName))
                {
                    string mes;

                    if (EX.InnerException != null)
                    {
                        mes = "User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" + EX.StackTrace + "-InnerExep:" + EX.InnerException.Message;
                    }
                    else
                    {
                        mes = "User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" + EX.StackTrace;
                    }

                    lock (this)
                    using (StreamWriter Log = new StreamWriter(FullName, true))
                    {
                        Log.WriteLine(DateTime.Now.ToString() + "   " + mes);
                        Log.WriteLine("------------------------------------------------------------------------");
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {

            }
        }

    }
}
