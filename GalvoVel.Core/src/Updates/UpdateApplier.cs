/*
 * Downloads an update's setup executable and launches it silently. DownloadAsync streams the
 * response body to a version-named file in the temp folder. It reports bytes written against the
 * Content-Length and returns the path for ApplyAndExit. ApplyAndExit writes a timestamped restart
 * flag file first, then starts the installer with arguments that close running instances and
 * suppress prompts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Licensing;

namespace GalvoVel.Core.Updates;

/// <summary>Kurulum dosyasını indirir ve kurulumu başlatır.</summary>
public static class UpdateApplier
{
    /// <summary>Güncelleme sonrası yeniden başlatma işaret dosyası.</summary>
    public static string UpdateRestartFlag =>
        Path.Combine(AppPaths.DataRoot, ".update-restart");
    /// <summary>Kurulum dosyasını geçici klasöre indirir ve yolunu döndürür.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info,
        IProgress<(long done, long total)> progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            throw new InvalidOperationException("İndirme adresi tanımlı değil.");

        AppPaths.EnsureCreated();
        var fileName = "GalvoVel-Setup-" + info.LatestVersion + ".exe";
        var target = Path.Combine(Path.GetTempPath(), fileName);

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseConfig.UserAgent);

        using var response = await client.GetAsync(info.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // -1 when the server sends no Content-Length, so progress consumers must allow an unknown
        // total.
        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // File.Create overwrites an earlier download of the same version.
        await using var output = File.Create(target);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            progress?.Report((done, total));
        }
        return target;
    }

    /// <summary>Restart işaret dosyasını yazar ve kurulumu sessiz modda başlatır.</summary>
    public static void ApplyAndExit(string setupPath)
    {
        if (!File.Exists(setupPath))
            throw new FileNotFoundException("Kurulum dosyası bulunamadı.", setupPath);

        AppPaths.EnsureCreated();
        // The flag holds the current UTC time in round-trip ISO 8601 form.
        File.WriteAllText(UpdateRestartFlag, DateTime.UtcNow.ToString("O"));

        var psi = new ProcessStartInfo
        {
            FileName = setupPath,
            // /CLOSEAPPLICATIONS: çalışan GalvoVel'yi otomatik kapatır.
            // /NORESTART: yeniden başlatma zorlatmaz.
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
            UseShellExecute = true,
        };
        // Returns as soon as the installer process is launched and does not wait for it.
        Process.Start(psi);
    }
}
