using System.Diagnostics;
using TelviZo.Logging;

namespace TelviZo.Admin
{
    /// <summary>Runs a Windows tool (netsh, ipconfig) and hands back its exit code.</summary>
    internal static class AdminTool
    {
        /// <summary>
        /// A null path runs the tool by its plain name, found on PATH. With elevate the tool is
        /// started through the elevation prompt; a declined prompt throws Win32Exception 1223.
        /// </summary>
        public static int Run(string path, string plainName, string arguments, ILog log, bool elevate = false)
        {
            var psi = new ProcessStartInfo(path ?? plainName, arguments)
            {
                UseShellExecute = elevate,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (elevate) psi.Verb = "runas";
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                log?.Info($"{plainName} {arguments} -> exit {p.ExitCode}");
                return p.ExitCode;
            }
        }
    }
}
