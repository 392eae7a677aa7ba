/*
 * Reads the Windows print spooler through winspool P/Invokes. GetJobs and GetState each open a
 * printer handle and call the spooler twice: once with no buffer to learn the size, then again
 * into an unmanaged buffer of that size. The native records in that buffer are copied into the
 * managed SpoolJob or PrinterState types, and the buffer and handle are released in finally
 * blocks. DescribeJobStatus and DescribePrinterStatus turn the raw bitmasks into "|"-joined
 * labels. Nothing is shared between calls, and failures of the required native steps surface as
 * Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TelviZo.Services
{
    /// <summary>
    /// Reads a print spooler queue (WinSpool): per-document state + per-printer
    /// status flags, so a caller can report what came of a send through the
    /// Windows print path.
    /// </summary>
    public static class SpoolQueue
    {
        // JOB_STATUS_* flags.
        private const uint JOB_STATUS_PAUSED = 0x00000001;
        /// <summary>
        /// Each JOB_STATUS value is a single bit, and several can be set at once; DescribeJobStatus
        /// tests each one on its own.
        /// </summary>
        private const uint JOB_STATUS_ERROR = 0x00000002;
        private const uint JOB_STATUS_DELETING = 0x00000004;
        private const uint JOB_STATUS_SPOOLING = 0x00000008;
        private const uint JOB_STATUS_PRINTING = 0x00000010;
        private const uint JOB_STATUS_OFFLINE = 0x00000020;
        private const uint JOB_STATUS_PAPEROUT = 0x00000040;
        private const uint JOB_STATUS_PRINTED = 0x00000080;
        private const uint JOB_STATUS_DELETED = 0x00000100;
        private const uint JOB_STATUS_BLOCKED_DEVQ = 0x00000200;
        private const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;
        private const uint JOB_STATUS_RESTART = 0x00000800;
        private const uint JOB_STATUS_COMPLETE = 0x00001000;

        // PRINTER_STATUS_* flags.
        private const uint PRINTER_STATUS_PAUSED = 0x00000001;
        /// <summary>
        /// PRINTER_STATUS bits are tested against PRINTER_INFO_2.Status, both in
        /// DescribePrinterStatus and in the PrinterState booleans.
        /// </summary>
        private const uint PRINTER_STATUS_ERROR = 0x00000002;
        private const uint PRINTER_STATUS_PAPER_JAM = 0x00000008;
        private const uint PRINTER_STATUS_PAPER_OUT = 0x00000010;
        private const uint PRINTER_STATUS_PAPER_PROBLEM = 0x00000040;
        private const uint PRINTER_STATUS_OFFLINE = 0x00000080;
        private const uint PRINTER_STATUS_OUTPUT_BIN_FULL = 0x00000800;
        private const uint PRINTER_STATUS_NOT_AVAILABLE = 0x00001000;
        private const uint PRINTER_STATUS_DOOR_OPEN = 0x00400000;

        /// <summary>
        /// This is an attribute bit, so it is tested against PRINTER_INFO_2.Attributes, not Status;
        /// WorkOffline and IsOffline therefore come from different fields and can disagree.
        /// </summary>
        private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;

        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Passed as the job count to both EnumJobs calls, so at most this many jobs are returned
        /// for one printer.
        /// </summary>
        private const uint MaxJobs = 512; // covers a typical spooler queue

        /// <param name="printerName">The printer the queue belongs to.</param>
        /// <returns>The document(s) still queued for that printer.</returns>
        public static List<SpoolJob> GetJobs(string printerName)
        {
            var jobs = new List<SpoolJob>();
            IntPtr hPrinter;
            // A null pDefault opens the printer with default access; on failure the last Win32
            // error code is carried in the exception.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    $"OpenPrinter failed for '{printerName}'");
            try
            {
                uint needed = 0, returned = 0;
                // First pass: size probe with a null buffer. The call reports
                // ERROR_INSUFFICIENT_BUFFER and the needed size; a zero size means
                // nothing is queued.
                EnumJobs(hPrinter, 0, MaxJobs, 1, IntPtr.Zero, 0, out needed, out returned);
                // With nothing queued the spooler reports a zero size, and the empty list is
                // returned without allocating.
                if (needed == 0) return jobs; // nothing queued

                var buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // The second call reuses the size from the probe and overwrites needed and
                    // returned; returned is the number of JOB_INFO_1 records packed at the start
                    // of buf.
                    if (!EnumJobs(hPrinter, 0, MaxJobs, 1, buf, needed, out needed, out returned))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                            "EnumJobs failed");
                    // Records sit back to back, so record i starts at buf + i * info1Size; for
                    // example, the third job (i = 2) is read at twice the struct size.
                    var info1Size = Marshal.SizeOf(typeof(JOB_INFO_1));
                    for (uint i = 0; i < returned; i++)
                    {
                        // PtrToStructure copies the record and the strings it points to into
                        // managed memory. This must happen before the finally block frees buf,
                        // because those strings live inside the same buffer.
                        var info = (JOB_INFO_1)Marshal.PtrToStructure(
                            new IntPtr(buf.ToInt64() + (i * info1Size)), typeof(JOB_INFO_1));
                        // A null document name becomes "". SubmittedAt can stay null when the
                        // native time is empty or invalid.
                        jobs.Add(new SpoolJob
                        {
                            Id = info.JobId,
                            DocumentName = info.pDocument ?? "",
                            StatusFlags = info.Status,
                            Status = DescribeJobStatus(info.Status, info.pStatus),
                            TotalPages = info.TotalPages, PagesPrinted = info.PagesPrinted,
                            SubmittedAt = FormatSubmitted(info.Submitted),
                        });
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(hPrinter); }
            return jobs;
        }

        /// <summary>Printer-level status + run-state flags for one printer.</summary>
        /// <param name="printerName">The printer to query.</param>
        public static PrinterState GetState(string printerName)
        {
            IntPtr hPrinter;
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    $"OpenPrinter failed for '{printerName}'");
            try
            {
                uint needed;
                // Only the size is wanted from this probe, so its return value is not checked; a
                // zero size is treated as failure just below.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out needed);
                if (needed == 0)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                        "GetPrinter size probe failed");
                var buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!GetPrinter(hPrinter, 2, buf, needed, out needed))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                            "GetPrinter failed");
                    // Level 2 fills buf with one PRINTER_INFO_2 at its start, followed by the
                    // strings it points to; the copy is made here, before the buffer is freed.
                    var info = (PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2));
                    // The booleans are masks of Status. For example, Status 0x40 (PAPER_PROBLEM)
                    // sets IsPaperOut even though PAPER_OUT itself is clear.
                    return new PrinterState
                    {
                        StatusFlags = info.Status, Status = DescribePrinterStatus(info.Status),
                        PortName = info.pPortName ?? "", NumberOfJobs = info.cJobs,
                        IsOffline = (info.Status & PRINTER_STATUS_OFFLINE) != 0,
                        IsPaperOut = (info.Status & (PRINTER_STATUS_PAPER_OUT | PRINTER_STATUS_PAPER_PROBLEM)) != 0,
                        IsPaperJam = (info.Status & PRINTER_STATUS_PAPER_JAM) != 0,
                        IsDoorOpen = (info.Status & PRINTER_STATUS_DOOR_OPEN) != 0,
                        IsInError = (info.Status & PRINTER_STATUS_ERROR) != 0,
                        IsPaused = (info.Status & PRINTER_STATUS_PAUSED) != 0,
                        IsNotAvailable = (info.Status & PRINTER_STATUS_NOT_AVAILABLE) != 0,
                        WorkOffline = (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0,
                    };
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(hPrinter); }
        }

        /// <summary>
        /// Labels follow the order of the checks, not bit order. For example, status 0x18 gives
        /// "PRINTING|SPOOLING" because PRINTING is tested first.
        /// </summary>
        public static string DescribeJobStatus(uint status, string text)
        {
            var parts = new List<string>();
            if ((status & JOB_STATUS_PRINTING) != 0) parts.Add("PRINTING");
            if ((status & JOB_STATUS_SPOOLING) != 0) parts.Add("SPOOLING");
            if ((status & JOB_STATUS_PRINTED) != 0) parts.Add("PRINTED");
            if ((status & JOB_STATUS_COMPLETE) != 0) parts.Add("COMPLETE");
            if ((status & JOB_STATUS_PAUSED) != 0) parts.Add("PAUSED");
            if ((status & JOB_STATUS_ERROR) != 0) parts.Add("ERROR");
            if ((status & JOB_STATUS_OFFLINE) != 0) parts.Add("OFFLINE");
            if ((status & JOB_STATUS_PAPEROUT) != 0) parts.Add("PAPEROUT");
            if ((status & JOB_STATUS_BLOCKED_DEVQ) != 0) parts.Add("BLOCKED");
            if ((status & JOB_STATUS_USER_INTERVENTION) != 0) parts.Add("USER_INTERVENTION");
            if ((status & JOB_STATUS_DELETING) != 0) parts.Add("DELETING");
            if ((status & JOB_STATUS_DELETED) != 0) parts.Add("DELETED");
            if ((status & JOB_STATUS_RESTART) != 0) parts.Add("RESTART");
            // When no tested bit is set, the spooler's own status text is used, or "NONE" if that
            // text is blank.
            if (parts.Count == 0) parts.Add(string.IsNullOrWhiteSpace(text) ? "NONE" : text.Trim());
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Status 0x88 yields "PAPER_JAM|OFFLINE", in check order.
        /// </summary>
        public static string DescribePrinterStatus(uint status)
        {
            var parts = new List<string>();
            if ((status & PRINTER_STATUS_PAUSED) != 0) parts.Add("PAUSED");
            if ((status & PRINTER_STATUS_ERROR) != 0) parts.Add("ERROR");
            if ((status & PRINTER_STATUS_PAPER_JAM) != 0) parts.Add("PAPER_JAM");
            if ((status & PRINTER_STATUS_PAPER_OUT) != 0) parts.Add("PAPER_OUT");
            if ((status & PRINTER_STATUS_PAPER_PROBLEM) != 0) parts.Add("PAPER_PROBLEM");
            if ((status & PRINTER_STATUS_OFFLINE) != 0) parts.Add("OFFLINE");
            if ((status & PRINTER_STATUS_OUTPUT_BIN_FULL) != 0) parts.Add("BIN_FULL");
            if ((status & PRINTER_STATUS_NOT_AVAILABLE) != 0) parts.Add("NOT_AVAILABLE");
            if ((status & PRINTER_STATUS_DOOR_OPEN) != 0) parts.Add("DOOR_OPEN");
            // READY means no tested bit is set; a status made only of bits this method does not
            // test also reads READY.
            if (parts.Count == 0) parts.Add("READY");
            return string.Join("|", parts.ToArray());
        }

        /// <summary>SYSTEMTIME -> ISO-8601 UTC string, null on an empty/invalid time.</summary>
        private static string FormatSubmitted(SYSTEMTIME t)
        {
            try
            {
                // A zero year stands for an unset time. Any other field out of range makes the
                // DateTime constructor throw, which the catch turns into null.
                if (t.wYear == 0) return null;
                var dt = new DateTime(t.wYear, t.wMonth, t.wDay, t.wHour, t.wMinute,
                                      t.wSecond, t.wMilliseconds, DateTimeKind.Utc);
                // The "o" format of a Utc-kind value ends in "Z", so the string round-trips as
                // UTC.
                return dt.ToString("o");
            }
            catch { return null; }
        }

        /// <summary>
        /// Status holds the label from DescribeJobStatus; StatusFlags keeps the raw bits for
        /// callers that test flags themselves.
        /// </summary>
        public sealed class SpoolJob
        {
            public uint Id;
            public string DocumentName;
            public string Status;
            public uint StatusFlags;
            public uint TotalPages;
            public uint PagesPrinted;
            public string SubmittedAt;
        }

        /// <summary>
        /// Status holds the label from DescribePrinterStatus; NumberOfJobs is the spooler's count,
        /// which can differ from the length of the GetJobs list when it exceeds MaxJobs.
        /// </summary>
        public sealed class PrinterState
        {
            public uint StatusFlags;
            public string Status;
            public string PortName;
            public uint NumberOfJobs;
            public bool IsOffline;
            public bool IsPaperOut;
            public bool IsPaperJam;
            public bool IsDoorOpen;
            public bool IsInError;
            public bool IsPaused;
            public bool IsNotAvailable;
            public bool WorkOffline;
        }

        // -------------------------------------------------------------------
        // WinSpool interop (structs + P/Invokes), Unicode layouts.
        // -------------------------------------------------------------------
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JOB_INFO_1
        {
            /// <summary>
            /// Field order and types must match the native JOB_INFO_1 layout exactly, since
            /// PtrToStructure maps the fields by position.
            /// </summary>
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pMachineName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pUserName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocument;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)] public string pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pServerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pShareName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDriverName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pComment;
            [MarshalAs(UnmanagedType.LPWStr)] public string pLocation;
            /// <summary>
            /// Pointer fields that are not read here stay as raw IntPtr, so nothing is marshaled or
            /// freed for them.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)] public string pSepFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)] public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Eight 16-bit fields in native order; this struct is embedded inline in JOB_INFO_1, so
        /// its size shifts every later record offset.
        /// </summary>
        private struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the cause when OpenPrinter returns
        /// false.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// The level argument passed by GetJobs is 1, which matches the JOB_INFO_1 records it reads
        /// back.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs,
            uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        /// <summary>
        /// GetState passes level 2, which matches PRINTER_INFO_2.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter,
            uint cbBuf, out uint pcbNeeded);
    }
}
