using System.Diagnostics;
using Xunit;

namespace Themisto.Tests
{
    /// <summary>
    /// Runs Debian's dcmtk tools (and other command-line tools) for the tests.
    /// </summary>
    internal static class Dcmtk
    {
        /// <summary>Runs a tool to its end, bounded by the timeout; fails the test unless it exits with 0.</summary>
        public static void Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit((int)DcmtkPeers.Timeout.TotalMilliseconds))
                {
                    p.Kill();
                    Assert.Fail(tool + " " + args + ": timed out");
                }
                Assert.True(p.ExitCode == 0, tool + " " + args + ": " + err.Result);
            }
        }

        /// <summary>Starts a tool (a server); the caller stops it by its process id.</summary>
        public static Process Start(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = false, RedirectStandardError = false };
            return Process.Start(psi);
        }
    }
}
