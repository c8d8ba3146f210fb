/*
 * Asks the update endpoint whether a newer version exists and caches the answer on disk, so checks
 * within the interval reuse it. CheckAsync returns the cached result unless forced or unless the
 * interval has passed. Otherwise it posts the current version, verifies the response signature
 * over the raw JSON, and saves the result with the check time. Failures of any kind come back as
 * an UpdateInfo with Error set instead of as exceptions, and failed results are never written to
 * the state file.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Licensing;

namespace GalvoVel.Core.Updates;

public static class UpdateChecker
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static async Task<UpdateInfo> CheckAsync(
        bool force = false,
        int intervalHours = 6,
        CancellationToken ct = default)
    {
        var current = AppVersion.Current;

        // With force false and a saved check younger than the interval, no request is made; if the
        // state file holds no result, it falls through to the network.
        if (!force && !UpdateState.ShouldCheck(intervalHours))
        {
            var cached = UpdateState.GetCached();
            if (cached != null)
            {
                cached.CurrentVersion = current;
                // The cached flag is re-evaluated against the running version, so after the app
                // itself is updated a stale "update available" becomes false.
                cached.UpdateAvailable = cached.UpdateAvailable && AppVersion.IsOlderThan(cached.LatestVersion);
                return cached;
            }
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseConfig.UserAgent);
        var body = JsonSerializer.Serialize(new { currentVersion = current }, JsonOpts);

        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(LicenseConfig.ApiUrl("update.php"), content, ct)
                .ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return Fail(current, $"Güncelleme sunucusu yanıt vermedi (HTTP {(int)response.StatusCode}).");

            var api = JsonSerializer.Deserialize<UpdateApiResponse>(json, JsonOpts);
            if (api == null) return Fail(current, "Güncelleme yanıtı okunamadı.");

            // Verification uses the exact received text, so a response that parses but fails the
            // check is rejected before anything is cached.
            if (!ApiSignature.Verify(json, api.Sig))
                return Fail(current, "Güncelleme yanıt imzası geçersiz.");

            var result = new UpdateInfo
            {
                UpdateAvailable = api.UpdateAvailable && AppVersion.IsOlderThan(api.LatestVersion),
                LatestVersion = api.LatestVersion ?? "",
                DownloadUrl = api.DownloadUrl ?? "",
                ReleaseNotes = api.ReleaseNotes ?? "",
                Mandatory = api.Mandatory,
                CurrentVersion = current,
            };

            UpdateState.Save(result);
            return result;
        }
        catch (TaskCanceledException)
        {
            return Fail(current, "Güncelleme kontrolü zaman aşımına uğradı.");
        }
        catch (HttpRequestException ex)
        {
            return Fail(current, "Güncelleme sunucusuna bağlanılamadı: " + ex.Message);
        }
        catch (Exception ex)
        {
            return Fail(current, "Güncelleme kontrolü başarısız: " + ex.Message);
        }
    }

    private static UpdateInfo Fail(string current, string error)
        => new UpdateInfo { CurrentVersion = current, Error = error };
}

public class UpdateInfo
{
    public bool UpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public bool Mandatory { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// An Error of only whitespace counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
}

internal class UpdateApiResponse
{
    public bool UpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public bool Mandatory { get; set; }
    public string Sig { get; set; } = "";
}

internal static class UpdateState
{
    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly string StateFile =
        Path.Combine(AppPaths.DataRoot, "update-state.json");

    private class State
    {
        public DateTime LastCheckUtc { get; set; }
        public UpdateInfo LastResult { get; set; }
    }

    public static bool ShouldCheck(int intervalHours)
    {
        var s = Load();
        if (s == null || s.LastCheckUtc == default) return true;
        // Intervals below one hour are raised to one, so with intervalHours 0 a check made 30
        // minutes ago still counts as fresh.
        return DateTime.UtcNow - s.LastCheckUtc >= TimeSpan.FromHours(Math.Max(1, intervalHours));
    }

    public static UpdateInfo GetCached() => Load()?.LastResult;

    public static void Save(UpdateInfo result)
    {
        AppPaths.EnsureCreated();
        var s = new State { LastCheckUtc = DateTime.UtcNow, LastResult = result };
        // Throws if the file cannot be written; CheckAsync's general catch turns that into a
        // failure result.
        File.WriteAllText(StateFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static State Load()
    {
        try
        {
            if (!File.Exists(StateFile)) return null;
            // A missing, unreadable or malformed file counts as no state, which makes ShouldCheck
            // return true.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile));
        }
        catch { return null; }
    }
}
