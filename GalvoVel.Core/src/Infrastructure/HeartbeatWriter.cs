namespace GalvoVel.Core.Infrastructure;

/// <summary>Watchdog için logs/.heartbeat dosyasına UTC zamanı yazar (45 sn sınırının çok altında).</summary>
public class HeartbeatWriter
{
    private const int IntervalSeconds = 10;
    private Timer? _timer;

    public static string HeartbeatFile => Path.Combine(AppPaths.LogsDir, ".heartbeat");

    public void Start()
    {
        Stop();
        _timer = new Timer(_ => Beat(), null, TimeSpan.Zero, TimeSpan.FromSeconds(IntervalSeconds));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private static void Beat()
    {
        try
        {
            AppPaths.EnsureCreated();
            File.WriteAllText(HeartbeatFile, DateTime.UtcNow.ToString("O"));
        }
        catch { /* bir sonraki vuruşta tekrar denenir */ }
    }
}
