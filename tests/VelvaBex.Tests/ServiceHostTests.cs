/*
 * Runs the built VelvaBex.exe under mono-service in a fresh temporary folder, waits for its start
 * line in the log and its pipe socket, then sends SIGTERM and expects the process to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VelvaBex.Tests
{
    public class ServiceHostTests
    {
        [Fact]
        public void StartsUnderMonoServiceAndEndsOnSigterm()
        {
            string folder = Path.Combine(Path.GetTempPath(), "velvabex-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}/service.lock -d:{0} {1}",
                folder, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelvaBex.exe"))) { UseShellExecute = false };
            // Its pipe, a socket in the temporary folder, stays apart from the one these tests serve.
            start.EnvironmentVariables["TMPDIR"] = folder;
            using (Process service = Process.Start(start))
            {
                // On Unix this backslash path is not rooted and its backslashes are not
                // separators, so Combine yields one file with that whole name inside the folder.
                string log = Path.Combine(folder, @"c:\logs\tw_ns.txt");
                // Polls up to 100 times, 200 ms apart: about 20 seconds.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("ObroMex Network service started.")); i++)
                {
                    Thread.Sleep(200);
                }
                Assert.Contains("ObroMex Network service started.", File.ReadAllText(log));
                Assert.True(File.Exists(Path.Combine(folder, "CoreFxPipe_VelvaBex")));

                // SIGTERM must stop the service within 10 seconds.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(10000));
            }
        }
    }
}
