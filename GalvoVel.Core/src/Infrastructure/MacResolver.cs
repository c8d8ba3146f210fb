using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GalvoVel.Core.Infrastructure;

/// <summary>İstemcinin MAC adresini sistemin ARP tablosundan bulur.</summary>
public static class MacResolver
{
    private static readonly Regex MacPattern = new(@"([0-9a-fA-F]{2}[:-]){5}[0-9a-fA-F]{2}");

    /// <summary>ARP tablosunda yoksa null.</summary>
    public static async Task<string?> ResolveAsync(string ip)
    {
        try
        {
            string table;
            if (OperatingSystem.IsWindows())
            {
                var psi = new ProcessStartInfo("arp", "-a " + ip) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var proc = Process.Start(psi)!;
                table = await proc.StandardOutput.ReadToEndAsync();
                await proc.WaitForExitAsync();
            }
            else if (File.Exists("/proc/net/arp"))
                table = await File.ReadAllTextAsync("/proc/net/arp");
            else
                return null;

            foreach (var line in table.Split('\n'))
            {
                var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 2 || cols[0] != ip) continue;
                var m = MacPattern.Match(line);
                if (m.Success && Normalize(m.Value) != "000000000000")
                    return m.Value.Replace('-', ':').ToUpperInvariant();
            }
        }
        catch { /* MAC bilinmiyor */ }
        return null;
    }

    /// <summary>Ayırıcı ve büyük/küçük harf farkı gözetmeden karşılaştırır; desen * ile bitiyorsa önek eşleşmesi.</summary>
    public static bool Matches(string? mac, string pattern)
    {
        if (string.IsNullOrEmpty(mac) || string.IsNullOrEmpty(pattern)) return false;
        var m = Normalize(mac);
        var p = Normalize(pattern);
        return p.EndsWith('*') ? m.StartsWith(p[..^1], StringComparison.Ordinal) : m == p;
    }

    private static string Normalize(string mac) =>
        new string(mac.Where(c => c != ':' && c != '-' && c != '.' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
