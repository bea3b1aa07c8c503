/*
 * Runs the built DalletecLauncher.exe under mono in fresh temp folders and judges it from outside.
 * For --check it uses exit codes; for a start with no arguments it uses updater.log and whether
 * the process is still running. NewFolder also serves the other test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built launcher with Mono from a game folder, as a player starts it: its root is the
/// exe's own folder.
/// </summary>
public class LauncherRunTests
{
    private static Process Start(string folder, string arguments)
    {
        string exe = Path.Combine(folder, "DalletecLauncher.exe");
        // File.Copy does not overwrite, so each folder can take the launcher only once.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalletecLauncher.exe"), exe);
        return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false });
    }

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "dalletec-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void CheckTellsWhetherTheGameIsThereWithoutAWindow()
    {
        string with = NewFolder(), without = NewFolder();
        try
        {
            Directory.CreateDirectory(Path.Combine(with, "system"));
            // An empty file is enough for --check to report the game as found with exit code 0.
            File.WriteAllText(Path.Combine(with, "system", "l2.exe"), "");
            // A window would keep the process running, so exiting in time means none opened.
            using (Process found = Start(with, "--check"))
            using (Process missing = Start(without, "--check"))
            {
                Assert.True(found.WaitForExit(60000) && missing.WaitForExit(60000));
                Assert.Equal(0, found.ExitCode);
                Assert.Equal(1, missing.ExitCode);
            }
            // --check must not create the .dalletec-updater folder.
            Assert.False(Directory.Exists(Path.Combine(without, ".dalletec-updater")));
        }
        finally { Directory.Delete(with, true); Directory.Delete(without, true); }
    }

    [Fact]
    public void WindowChecksOnOpenLogsTheFailureAndStaysOpen()
    {
        string folder = NewFolder();
        string log = Path.Combine(folder, ".dalletec-updater", "updater.log");
        try
        {
            using (Process launcher = Start(folder, ""))
            {
                try
                {
                    // Polls every 500 ms for up to 240 rounds, about two minutes, until
                    // updater.log appears or the launcher exits.
                    for (int i = 0; i < 240 && !File.Exists(log) && !launcher.HasExited; i++) Thread.Sleep(500);
                    // The extra second gives a launcher that would close after logging time to do
                    // so before HasExited is read.
                    Thread.Sleep(1000);
                    Assert.False(launcher.HasExited);
                    string text = File.ReadAllText(log);
                    // The log starts with a yyyy-MM-ddTHH:mm:ss timestamp and a space, then an
                    // exception type ending in Exception. The empty folder makes
                    // PatchEngine.Inspect fail, and that name must appear in the text.
                    Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d \S*Exception: "), text);
                    Assert.Contains("PatchEngine.Inspect", text);
                }
                finally { if (!launcher.HasExited) launcher.Kill(); launcher.WaitForExit(); }
            }
        }
        finally { Directory.Delete(folder, true); }
    }
}
