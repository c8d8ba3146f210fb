namespace GalvoVel.Core.Infrastructure;

public static class AppVersion
{
    private static readonly Version Parsed = typeof(AppVersion).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static string Current => Parsed.ToString(3);

    /// <summary>Yalnızca verilen sürüm çalışan sürümden büyükse true.</summary>
    public static bool IsOlderThan(string? version) =>
        Version.TryParse(version, out var other) && Normalize(other) > Normalize(Parsed);

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
}
