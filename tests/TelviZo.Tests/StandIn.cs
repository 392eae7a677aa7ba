/*
 * Runs an executable under mono as a child process for one test, blocks until a line of its
 * standard output contains the given ready text, and kills it on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TelviZo.Tests
{
    /// <summary>A stand-in process (e.g. the card reader) running for one test, ended on Dispose.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn(string exe, string args, string readyLine, params (string Name, string Value)[] env)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // The executable is resolved next to the test assembly and quoted, so a base directory
            // with spaces stays one argument.
            var psi = new ProcessStartInfo("mono", "\"" + path + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            _process = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(readyLine)) ready.Set(); };
            // Lines are raised as events only from here on, after the handler is attached, so
            // early output waits in the pipe and is not missed.
            _process.BeginOutputReadLine();
            if (!ready.Wait(20000)) throw new TimeoutException(exe + " did not start");
        }

        public static StandIn Reader(int port, string ip = "127.0.0.1") =>
            new StandIn("CardReader.exe", $"--ip {ip} --port {port}", "listening on");

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; it is
            // swallowed so the handle is still released.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
