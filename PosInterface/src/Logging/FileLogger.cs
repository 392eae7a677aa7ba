/*
 * Appends timestamped text and exception details to a daily log file, through one shared instance
 * returned by GetInstance. Both writing methods ask GetLogFileName for the path. It creates a Logs
 * folder under a fixed base directory and names the file with a yyyy-MM-dd stamp, so entries go to
 * a new file each calendar day. Every entry is followed by a separator line. Any failure,
 * including an empty path, is caught and discarded inside the method.
 */
using System;
using System.IO;

namespace Logging
{
    internal class FileLogger
    {
        private static FileLogger Instance;

        private FileLogger()
        {
        }

        public static FileLogger GetInstance()
        {
            if (Instance == null)
                Instance = new FileLogger();

            return Instance;
        }

        /// <summary>
        /// Returns an empty string when the folder or name cannot be produced, and callers then
        /// skip writing.
        /// </summary>
        private String GetLogFileName(String FileName)
        {
            String DirLocation;
            DateTime nowDate;
            String LogFileName;

            try
            {
                DirLocation = FileName + @"\Logs";
                if (!Directory.Exists(DirLocation))
                    Directory.CreateDirectory(DirLocation);

                LogFileName=DirLocation + @"\Log_" + (nowDate = DateTime.Now).ToString("yyyy-MM-dd") + ".txt";
            }
            catch (Exception)
            {
                LogFileName = "";
            }
            
            return LogFileName;
        }

        public void WriteLog(String Message)
        {
            String FileName = "";
            try
            {
                FileName = this.GetLogFileName("c:/PosInterface/PosInterfaceWebService_3");
                if (!String.IsNullOrEmpty(FileName))
                {
                    // Opened in append mode so the day's earlier entries are kept.
                    System.IO.StreamWriter sfile = new System.IO.StreamWriter(FileName, true);
                    sfile.WriteLine(System.DateTime.Now.ToString() + " : " + Message);
                    sfile.WriteLine("_______________________________________");
                    sfile.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the method name, message and stack trace as one timestamped entry.
        /// </summary>
        public void LogException(Exception ex, String Methodname)
        {
            String FileName = "";
            try
            {
                FileName = this.GetLogFileName("c:/PosInterface/PosInterfaceWebService_3");
                if (!String.IsNullOrEmpty(FileName))
                {
                    String strEx;
                    System.IO.StreamWriter sfile = new System.IO.StreamWriter(FileName, true);

                    // The inner exception's message is added only when there is one; its stack
                    // trace is not written.
                    if (ex.InnerException != null)
                        strEx = "متدی که خطا در آن رخ داده است " + Methodname + " : " + ex.Message + " : " + ex.StackTrace + " : " + ex.InnerException.Message;
                    else
                        strEx = "متدی که خطا در آن رخ داده است " + Methodname + " : " + ex.Message + " : " + ex.StackTrace;
                    sfile.WriteLine(System.DateTime.Now.ToString() + " : " + strEx);
                    sfile.WriteLine("_______________________________________");
                    sfile.Close();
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
