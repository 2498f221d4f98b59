/*
 * Runs Brabenex.Startup.exe under mono from a temp folder whose name has a space, with a shell
 * script named msiexec first on PATH. The script prints each argument in brackets on its own line,
 * so the output shows that the exe passed /i and the full path of BrabenexDesktop.msi beside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brabenex.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartsMsiexecOnTheInstallerBesideTheExe()
        {
            // A folder with a space checks that the installer's path reaches msiexec as one argument.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Brabenex Startup");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brabenex.Startup.exe"), Path.Combine(dir, "Brabenex.Startup.exe"));
            var msiexec = Path.Combine(dir, "msiexec");
            File.WriteAllText(msiexec, "#!/bin/sh\nprintf '[%s]\\n' \"$@\"\n");
            // File.WriteAllText leaves the script without the execute bit, and chmod must finish
            // before the exe looks for msiexec.
            Process.Start("chmod", "+x \"" + msiexec + "\"").WaitForExit();

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Brabenex.Startup.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var startup = Process.Start(start))
            {
                // msiexec inherits the output, so it ends when both have closed it.
                var output = startup.StandardOutput.ReadToEnd();
                startup.WaitForExit();
                Assert.Equal("[/i]\n[" + Path.Combine(dir, "BrabenexDesktop.msi") + "]\n", output);
            }
        }
    }
}
