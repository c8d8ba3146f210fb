namespace GalvoVel.Core.Infrastructure;

/// <summary>
/// Veri klasörü: çalışma dizini (App kendi klasörüne, Watchdog GalvoVel'in
/// klasörüne geçer). settings.json burada, loglar ve bayrak dosyaları logs altında.
/// </summary>
public static class AppPaths
{
    public static string DataRoot => Directory.GetCurrentDirectory();
    public static string LogsDir => Path.Combine(DataRoot, "logs");

    public static void EnsureCreated() => Directory.CreateDirectory(LogsDir);
}
