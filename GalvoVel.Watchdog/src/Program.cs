/*
 * Keeps a separate GalvoVel.exe process alive. Main locates the executable, makes its folder the
 * working directory, then polls every CheckIntervalSeconds forever. Each pass first honours the
 * stop and active flag files in the logs folder. Only when the proxy should be running does it
 * call IsHealthy, and a failed check leads to RestartProxy, which kills and relaunches the proxy.
 * _baseDir is written once in Main and read by RestartProxy, so Main must set it before any
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;

namespace GalvoVel.Watchdog
{
    /// <summary>
    /// Independent process that keeps GalvoVel running.
    ///
    /// What it watches:
    /// - Stop flag `logs/.proxy-stopped` → user clicked Stop, so don't respawn.
    /// - Active flag `logs/.proxy-active` must exist (proxy session is running)
    /// - Heartbeat `logs/.heartbeat` must be updated within TIMEOUT seconds
    /// - Enabled service ports must be listening (http/socks4/socks5)
    ///
    /// When unhealthy, kills GalvoVel and respawns it.
    /// Keeps watching forever until killed itself.
    /// </summary>
    class Program
    {
        private static string _baseDir = "";

        /// <summary>
        /// 45 seconds is three 15-second passes of the polling loop.
        /// </summary>
        private const int CheckIntervalSeconds = 15;
        private const int HeartbeatTimeoutSeconds = 45;

        /// <summary>
        /// These paths are rebuilt from AppPaths.LogsDir on every access rather than cached.
        /// </summary>
        private static string StopFlag   => Path.Combine(AppPaths.LogsDir, ".proxy-stopped");
        private static string ActiveFlag => Path.Combine(AppPaths.LogsDir, ".proxy-active");
        private static string HeartbeatFile => Path.Combine(AppPaths.LogsDir, ".heartbeat");

        static void Main(string[] args)
        {
            BootstrapLog("Main giriş");
            try
            {
            // FindProxyExe throws FileNotFoundException when no executable is found; the outer
            // catch then logs it and Main returns, so the watchdog exits instead of looping.
            string exePath = FindProxyExe(args);
            _baseDir = Path.GetDirectoryName(exePath)!;
            // Relative file paths used after this point resolve against the proxy's folder,
            // including any used by AppPaths.EnsureCreated.
            Directory.SetCurrentDirectory(_baseDir);
            AppPaths.EnsureCreated();

            BootstrapLog("AppPaths hazır");
            Log("İzleyici başladı");
            Log($"İzlenen: {exePath}");
            Log($"Kontrol aralığı: {CheckIntervalSeconds} sn");
            Log($".NET: {Environment.Version} | OS: {Environment.OSVersion}");

            // Counts restarts over the whole life of the watchdog; it is never reset and only
            // appears in log lines.
            int sickCount = 0;

            while (true)
            {
                try
                {
                    // Sampled once per pass, before the stop flag is read, by matching process
                    // names without extension, so any process with that name counts.
                    bool running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0;

                    if (File.Exists(StopFlag))
                    {
                        // Proxy intentionally stopped by user. Don't respawn while it is
                        // still shutting down.
                        if (running)
                        {
                            // Proxy is still running (Stop called but process hasn't exited?)
                            // Just wait for it to clean up.
                            Thread.Sleep(CheckIntervalSeconds * 1000);
                            // continue skips the sleep at the bottom of the loop, which is why
                            // each early branch sleeps on its own.
                            continue;
                        }
                        // Proxy not running and flag exists → remove the flag so
                        // watching resumes.
                        try { File.Delete(StopFlag); } catch { }
                        Log("Durdurma bayrağı temizlendi (beklenmeyen kapanma)");
                    }

                    // Reached either with no stop flag or right after a leftover one was deleted;
                    // without the active flag the watchdog idles and never checks health.
                    if (!File.Exists(ActiveFlag))
                    {
                        // Proxy not meant to be running right now.
                        Thread.Sleep(CheckIntervalSeconds * 1000);
                        continue;
                    }

                    if (!IsHealthy(exePath))
                    {
                        Log($"Sağlıksız durum tespit edildi, yeniden başlatılıyor... (#{++sickCount})");
                        RestartProxy(exePath);
                    }
                }
                catch (Exception ex)
                {
                    // An error inside one pass is logged, and the loop carries on after the normal
                    // sleep.
                    Log($"Hata: {ex.Message}");
                }

                Thread.Sleep(CheckIntervalSeconds * 1000);
            }
            }
            catch (Exception ex)
            {
                // Written to both logs because Log depends on AppPaths, which may be what failed.
                BootstrapLog("KRİTİK: " + ex);
                Log("KRİTİK: " + ex);
            }
        }

        /// <summary>Her durumda çalışır — AppPaths bile hata verse. Temp'e yazar.</summary>
        static void BootstrapLog(string msg)
        {
            try
            {
                // The temp folder is used so this still works when FindProxyExe or AppPaths fails.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "GalvoVel-watchdog-bootstrap.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Returns false at the first failing test, in this order: process present, settings
        /// loadable through ConfigStore.Load, heartbeat file present and recent, then each enabled
        /// port listening through PortChecker.
        /// </summary>
        private static bool IsHealthy(string exePath)
        {
            // 1) main process running?
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length == 0)
                return false;

            // 2) settings must be readable
            ProxySettings settings;
            try { settings = ConfigStore.Load(); }
            catch (Exception ex) { Log("Config okunamadı: " + ex.Message); return false; }

            // 3) heartbeat must exist and be recent
            if (File.Exists(HeartbeatFile))
            {
                try
                {
                    string s = File.ReadAllText(HeartbeatFile).Trim();
                    if (DateTime.TryParse(s, out DateTime hb))
                    {
                        // Example: a heartbeat at 12:00:00 UTC read at 12:00:50 gives an age of
                        // 50, over the 45-second limit, so the check fails; read at 12:00:40 the
                        // age is 40 and it passes.
                        var age = (DateTime.UtcNow - hb.ToUniversalTime()).TotalSeconds;
                        if (age > HeartbeatTimeoutSeconds) return false;
                    }
                }
                catch { return false; }
            }
            else
            {
                // A missing heartbeat file counts as unhealthy.
                return false;
            }

            var p = settings.Ports;
            // Disabled services are skipped, so with all three disabled this step always passes.
            if (p.HttpEnabled   && !PortChecker.IsPortListening(p.Http))   return false;
            if (p.Socks4Enabled && !PortChecker.IsPortListening(p.Socks4)) return false;
            if (p.Socks5Enabled && !PortChecker.IsPortListening(p.Socks5)) return false;

            return true;
        }

        private static void RestartProxy(string exePath)
        {
            // Every process with the proxy's name is killed and given up to 5 seconds to exit; any
            // failure, such as a process that already exited, is ignored.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
            // A fixed 2-second pause follows the kills, before the stop flag is read again.
            Thread.Sleep(2000);

            // The user may press Stop during the health check or the kills, so the flag is checked
            // again just before relaunching.
            if (File.Exists(StopFlag))
            {
                Log("Yeniden başlatma atlandı: kullanıcı Durdur'a bastı");
                return;
            }

            try
            {
                // The working directory is the proxy's folder stored by Main, and --recovery is
                // passed on every relaunch made from here.
                var info = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = _baseDir,
                    UseShellExecute = true,
                    Arguments = "--recovery"
                };
                var p = Process.Start(info);
                // Process.Start can return null instead of throwing, so that case gets its own log
                // line.
                if (p == null)
                {
                    Log("Yeniden başlatma başarısız: Process.Start null döndü");
                    return;
                }
                Log($"Yeniden başlatıldı (PID {p.Id})");
            }
            catch (Exception ex)
            {
                Log($"Yeniden başlatma hatası: {ex.Message}");
            }
        }

        private static string FindProxyExe(string[] args)
        {
            // Stopping at Length - 1 keeps args[i + 1] in range, so a trailing --exe is ignored;
            // an --exe path that does not exist falls through to a later --exe or to the search
            // below.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--exe")
                {
                    string path = args[i + 1].Trim('"');
                    if (File.Exists(path))
                        return Path.GetFullPath(path);
                }
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // List order is priority: the parent of the watchdog folder first, then the watchdog
            // folder itself, then the ancestor search below.
            var candidates = new List<string>
            {
                Path.Combine(baseDir, "..", "GalvoVel.exe"),
                Path.Combine(baseDir, "GalvoVel.exe"),
            };

            string current = baseDir;
            // Walks up at most 8 folder levels and stops early when GetParent returns null at the
            // root. At each level the Debug and Release build outputs of GalvoVel.App are tried
            // before that level's own GalvoVel.exe.
            for (int i = 0; i < 8 && !string.IsNullOrEmpty(current); i++)
            {
                foreach (string cfg in new[] { "Debug", "Release" })
                    candidates.Add(Path.Combine(current, "GalvoVel.App", "bin", cfg, "net10.0-windows", "GalvoVel.exe"));

                candidates.Add(Path.Combine(current, "GalvoVel.exe"));
                current = Directory.GetParent(current)?.FullName ?? "";
            }

            // Distinct removes only exact string duplicates; the first candidate that exists wins
            // and is returned as a full path.
            foreach (string c in candidates.Distinct())
                if (File.Exists(c))
                    return Path.GetFullPath(c);

            throw new FileNotFoundException(
                "GalvoVel.exe bulunamadı. GalvoVel.Watchdog.exe, GalvoVel.exe ile aynı klasörde olmalı.");
        }

        /// <summary>
        /// Recreates the logs folder if needed and swallows every write error, so logging can never
        /// stop the polling loop.
        /// </summary>
        private static void Log(string msg)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}";
            try
            {
                if (!Directory.Exists(AppPaths.LogsDir))
                    Directory.CreateDirectory(AppPaths.LogsDir);
                File.AppendAllText(Path.Combine(AppPaths.LogsDir, "watchdog.log"), line + Environment.NewLine);
            }
            catch { }
        }
    }
}
