using GalvoVel.Core.Infrastructure;

namespace GalvoVel.Core.Licensing;

public static class LicenseConfig
{
    public const string DefaultApiBaseUrl = "https://www.vendor.example/proxy/api/";

    /// <summary>Satıcı API adresi (lisans ve güncelleme); GALVOVEL_API_URL ortam değişkeni geçersiz kılar.</summary>
    public static string ApiBaseUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("GALVOVEL_API_URL");
            if (string.IsNullOrWhiteSpace(url)) url = DefaultApiBaseUrl;
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    public static string ApiUrl(string endpoint) => ApiBaseUrl + endpoint;

    /// <summary>Satıcı API yanıtlarını imzalayan paylaşılan gizli anahtar (ApiSignature).</summary>
    internal const string ApiSecret = "GalvoVel-vendor-api-secret-v1";

    public static string UserAgent => "GalvoVel/" + AppVersion.Current;
}
