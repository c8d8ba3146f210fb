using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalvoVel.Core.Infrastructure;

namespace GalvoVel.Core.Licensing;

/// <summary>
/// Lisans doğrulaması: yalnızca satıcı lisans sunucusunun imzalı ve olumlu yanıtı
/// geçerlidir. Yanıt yok, imza bozuk veya ret = geçersiz.
/// </summary>
public static class LicenseService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private class LicenseApiResponse
    {
        public bool Valid { get; set; }
        public string Message { get; set; } = "";
        public string Sig { get; set; } = "";
    }

    public static async Task<LicenseStatus> ValidateForEnforcementAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseConfig.UserAgent);
            var body = JsonSerializer.Serialize(new { machineName = Environment.MachineName, version = AppVersion.Current }, JsonOpts);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(LicenseConfig.ApiUrl("license.php"), content, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return Invalid($"Lisans sunucusu yanıt vermedi (HTTP {(int)response.StatusCode}).");

            var api = JsonSerializer.Deserialize<LicenseApiResponse>(json, JsonOpts);
            if (api == null || !ApiSignature.Verify(json, api.Sig))
                return Invalid("Lisans yanıt imzası geçersiz.");
            if (!api.Valid)
                return Invalid("Lisans reddedildi" + (string.IsNullOrWhiteSpace(api.Message) ? "." : ": " + api.Message));

            return new LicenseStatus { IsValid = true, Message = "Lisans geçerli." };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return Invalid("Lisans sunucusuna ulaşılamadı: " + ex.Message);
        }
    }

    private static LicenseStatus Invalid(string message) => new() { IsValid = false, Message = message };
}
