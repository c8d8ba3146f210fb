using System.Diagnostics;
using Xunit;

namespace GalvoVel.Tests;

public class WatchdogTests
{
    /// <summary>A folder with a script named GalvoVel that records its arguments and stays up.</summary>
    private static string FakeApp()
    {
        var dir = Directory.CreateTempSubdirectory("galvovel-app").FullName;
        var exe = Path.Combine(dir, "GalvoVel");
        File.WriteAllText(exe, "#!/bin/sh\necho \"$$ $*\" >> \"$(dirname \"$0\")/starts.txt\"\nsleep 300\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        return exe;
    }

    private static Process Watchdog(string exe) => Process.Start(new ProcessStartInfo("dotnet")
    {
        ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GalvoVel.Watchdog.dll"), "--exe", exe },
        UseShellExecute = false,
    })!;

    private static void KillStarted(string dir)
    {
        var starts = Path.Combine(dir, "starts.txt");
        if (!File.Exists(starts)) return;
        foreach (var line in File.ReadAllLines(starts))
            try { Process.GetProcessById(int.Parse(line.Split(' ')[0])).Kill(true); } catch (ArgumentException) { }
    }

    [Fact]
    public async Task Watchdog_respawns_with_recovery_while_active_and_not_while_stopped()
    {
        var exe = FakeApp();
        var dir = Path.GetDirectoryName(exe)!;
        var starts = Path.Combine(dir, "starts.txt");
        File.WriteAllText(Path.Combine(dir, "logs", ".proxy-active"), "");
        var watchdog = Watchdog(exe);
        try
        {
            for (int i = 0; i < 100 && !File.Exists(starts); i++) await Task.Delay(100);
            Assert.EndsWith(" --recovery", File.ReadAllLines(starts).Single());
        }
        finally { watchdog.Kill(); watchdog.WaitForExit(); KillStarted(dir); }

        // The user pressed Stop while GalvoVel still runs: no respawn.
        File.Delete(starts);
        var running = Process.Start(exe);
        File.WriteAllText(Path.Combine(dir, "logs", ".proxy-stopped"), "");
        watchdog = Watchdog(exe);
        try
        {
            await Task.Delay(4000);
            Assert.Single(File.ReadAllLines(starts));
            Assert.False(running.HasExited);
        }
        finally { watchdog.Kill(); watchdog.WaitForExit(); KillStarted(dir); }
    }
}
