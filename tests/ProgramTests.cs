using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SWPCADLicenseHelper.Tests
{
    public class ProgramTests
    {
        // On Linux the program's Windows paths are plain file names in the working folder.
        private const string LicenseFile = @"D:\EPLAN\SWPCAD.LIC";
        private const string StateFile = @"D:\EPLAN\SWPCAD_CLOCK.DAT";

        [Theory]
        [InlineData(null, "PRODUCT=SWP-CAD\nUUID=ABC-1", null, 20)]
        [InlineData("abc-1\n", null, null, 21)]
        [InlineData("abc-1\n", "PRODUCT=SWP-CAD\nUUID=ABC-1\nproduct = OTHER", null, 22)]
        [InlineData("abc-1\n", "Product = SWP-CAD\nuuid = other-2", null, 23)]
        [InlineData("abc-1\n", "PRODUCT=SWP-CAD\nUUID=abc-1\nEXPIRY=2000-01-01", "2999-01-01", 24)]
        [InlineData("abc-1\n", "PRODUCT=SWP-CAD\nno equals sign\nUUID=ABC-1\nEXPIRY=2000-01-01", null, 25)]
        [InlineData("abc-1\n", "PRODUCT=SWP-CAD\nUUID=ABC-1\nEXPIRY=2999-01-01\nSIGNATURE=AAAA", null, 26)]
        [InlineData("abc-1\n", "PRODUCT=SWP-CAD\nUUID=ABC-1", null, 30)]
        public void RefusesWithExitCode(string uuid, string license, string lastRun, int expected)
        {
            // A new GUID-named folder per case keeps cases from seeing each other's files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                if (uuid != null) File.WriteAllText(Path.Combine(folder, "uuid"), uuid);
                if (license != null) File.WriteAllText(Path.Combine(folder, LicenseFile), license);
                if (lastRun != null) File.WriteAllText(Path.Combine(folder, StateFile), lastRun);

                // Quotes keep a base path containing spaces as one argument.
                ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Program.dll") + "\"");
                start.WorkingDirectory = folder;
                start.UseShellExecute = false;
                // The child process reads this variable, so the UUID comes from the case's file,
                // not the machine's.
                start.Environment["PRODUCT_UUID_FILE"] = Path.Combine(folder, "uuid");
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    Assert.Equal(expected, process.ExitCode);
                }

                // A refused run never writes the last-run file.
                string statePath = Path.Combine(folder, StateFile);
                // A null lastRun asserts the file is absent; otherwise its text must be unchanged.
                Assert.Equal(lastRun, File.Exists(statePath) ? File.ReadAllText(statePath) : null);
            }
            finally
            {
                // Recursive delete runs even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
