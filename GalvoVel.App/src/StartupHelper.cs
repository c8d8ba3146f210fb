/*
 * Turns launch-at-login on or off for the current user through the registry Run key, storing the
 * running executable's quoted path under a fixed value name.
 */
using Microsoft.Win32;

namespace GalvoVel.App;

public static class StartupHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "GalvoVel";

    public static bool IsRunAtStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        return key?.GetValue(AppName) != null;
    }

    public static void SetRunAtStartup(bool enable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (key is null) return;

        if (enable)
        {
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe)) return;
            // The quotes keep a path containing spaces read as one command.
            key.SetValue(AppName, $"\"{exe}\"");
        }
        else
        {
            // Passing false ignores an absent value instead of throwing.
            key.DeleteValue(AppName, false);
        }
    }
}
