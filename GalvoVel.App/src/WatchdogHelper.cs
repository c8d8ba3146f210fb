/*
 * Manages a separate watchdog process, found by process name, that is launched with the proxy
 * executable's path as its --exe argument. Start returns early if a watchdog is already running.
 * Otherwise it resolves both executables, launches the watchdog hidden and polls by name until the
 * process appears, logging each step to a start log. Failures return a message that lists the log
 * locations. Stop kills every process with the watchdog name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GalvoVel.Core.Infrastructure;

namespace GalvoVel.App;

public static class WatchdogHelper
{
    public static bool IsRunning()
    {
        // Matches any process with this name, including one that Start did not launch.
        return Process.GetProcessesByName("GalvoVel.Watchdog").Length > 0;
    }

    public static string ResolveWatchdogExe()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "watchdog", "GalvoVel.Watchdog.exe"),
            Path.Combine(baseDir, "GalvoVel.Watchdog.exe"),
        };
        foreach (var c in candidates)
        {
            if (File.Exists(c))
                return c;
        }

        // If neither candidate exists, the subfolder path is returned so that Start's error
        // message names it.
        return candidates[0];
    }

    public static (bool ok, string message) Start()
    {
        if (IsRunning())
            return (true, "İzleyici zaten çalışıyor");

        var baseDir = AppContext.BaseDirectory;
        var watchdogExe = ResolveWatchdogExe();
        if (!File.Exists(watchdogExe))
            return (false,
                $"GalvoVel.Watchdog.exe bulunamadı.\n\n" +
                $"Aranan: {watchdogExe}\n\n" +
                "Kurulumu yeniden yapın.");

        // Prefers GalvoVel.exe in the base folder and falls back to the current process's own
        // module path.
        var proxyExe = Path.Combine(baseDir, "GalvoVel.exe");
        if (!File.Exists(proxyExe))
            proxyExe = Process.GetCurrentProcess().MainModule?.FileName ?? "";

        if (string.IsNullOrEmpty(proxyExe) || !File.Exists(proxyExe))
            return (false, "GalvoVel.exe bulunamadı.");

        try
        {
            AppPaths.EnsureCreated();
            // The watchdog runs from its own folder, which is the watchdog subfolder when that
            // candidate was found.
            var wd = Path.GetDirectoryName(watchdogExe) ?? baseDir;
            var psi = new ProcessStartInfo
            {
                FileName = watchdogExe,
                Arguments = $"--exe \"{proxyExe}\"",
                WorkingDirectory = wd,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            LogStart($"Başlatılıyor: {watchdogExe}");
            LogStart($"Proxy: {proxyExe}");
            LogStart($"Çalışma dizini: {wd}");
            var proc = Process.Start(psi);
            if (proc == null)
            {
                LogStart("Process.Start null döndü");
                return (false, BuildFailMessage("Process başlatılamadı"));
            }

            // Polls up to ten times, 500 ms apart, blocking the calling thread, because a returned
            // process does not show that the watchdog stayed up.
            for (var i = 0; i < 10; i++)
            {
                Thread.Sleep(500);
                if (IsRunning())
                {
                    LogStart("Başarılı");
                    return (true, "İzleyici başlatıldı");
                }
            }

            LogStart("10 sn sonra process görünmüyor");
            return (false, BuildFailMessage("İzleyici başlatıldı ama hemen kapandı.\nSunucuda antivirüs veya güvenlik yazılımı engelliyor olabilir."));
        }
        catch (Exception ex)
        {
            LogStart($"Hata: {ex}");
            return (false, BuildFailMessage(ex.Message));
        }
    }

    private static string BuildFailMessage(string detail)
    {
        // The bootstrap log in the temp folder is only listed here; this class does not write it.
        var bootstrapLog = Path.Combine(Path.GetTempPath(), "GalvoVel-watchdog-bootstrap.log");
        return $"{detail}\n\nEk .NET kurulumu GEREKMEZ (self-contained).\n\n" +
               $"Log dosyaları:\n" +
               $"  {Path.Combine(AppPaths.LogsDir, "watchdog.log")}\n" +
               $"  {Path.Combine(AppPaths.LogsDir, "watchdog-start.log")}\n" +
               $"  {bootstrapLog}";
    }

    /// <summary>
    /// Write errors are swallowed so that logging cannot change Start's result.
    /// </summary>
    private static void LogStart(string msg)
    {
        try
        {
            AppPaths.EnsureCreated();
            var path = Path.Combine(AppPaths.LogsDir, "watchdog-start.log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
        }
        catch { }
    }

    public static void Stop()
    {
        foreach (var p in Process.GetProcessesByName("GalvoVel.Watchdog"))
        {
            // Kill errors are ignored, so every remaining process is still tried.
            try { p.Kill(); }
            catch { }
        }
    }
}
