using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>The game's own test drive, started as a player's machine starts it: the start program with
    /// its flags (they are read from the command line, so it runs in a process of its own).</summary>
    public class AutoPilotTests
    {
        [Fact]
        public void TheTestDriveHostsRunsItsCheckAndQuitsByItself()
        {
            // A fresh folder serves as both the data folder and the capture folder. The png check
            // below therefore sees only files from this run.
            string dir = Path.Combine(Path.GetTempPath(), "pelmetec-autotest-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "PelmeTec.Host.dll"), "-cs-autotest", "-cs-jumpcheck", "-cs-capdir", dir })
                start.ArgumentList.Add(a);
            start.Environment["PELMETEC_DATA"] = dir;
            using var run = Process.Start(start);
            // The start reads device lines from standard input. Closing it at once feeds none, so
            // only the test drive acts.
            run.StandardInput.Close();
            // Output is read to its end before waiting, so a full pipe cannot stall the process
            // while the test waits on it.
            string printed = run.StandardOutput.ReadToEndAsync().Result;
            Assert.True(run.WaitForExit(120_000), "the test drive did not quit by itself");
            Assert.Contains("[AutoTest] hosted, player spawned", printed);
            Assert.Contains("[AutoTest] PASS jump", printed);
            Assert.NotEmpty(Directory.GetFiles(dir, "*.png"));
            Directory.Delete(dir, true);
        }
    }
}
