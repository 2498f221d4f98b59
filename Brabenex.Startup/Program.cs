/*
 * Launches the Windows Installer on the MSI next to the executable, asking for elevation, then
 * exits without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Brabenex.Startup
{
    class Program
    {
        static void Main(string[] args)
        {
            // When BaseDirectory ends with a separator, GetDirectoryName only trims it.
            string exeDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            if (!string.IsNullOrEmpty(exeDir))
            {
                string msiPath = Path.Combine(exeDir, "BrabenexDesktop.msi");
                // The runas verb needs UseShellExecute; the quotes keep paths containing spaces
                // intact.
                Process.Start(new ProcessStartInfo { FileName = "msiexec", Arguments = "/i \"" + msiPath + "\"", UseShellExecute = true, Verb = "runas" });
            }
        }
    }
}
