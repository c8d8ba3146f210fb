using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GalvoVel.Core.Licensing;

namespace GalvoVel.Core.Infrastructure;

/// <summary>Satıcı API yanıtlarının imzası: sig alanı çıkarılmış JSON'un HMAC-SHA256 (hex) değeri.</summary>
public static class ApiSignature
{
    public static bool Verify(string json, string? sig)
    {
        if (string.IsNullOrWhiteSpace(sig)) return false;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj) return false;
            obj.Remove("sig");
            var expected = Compute(obj.ToJsonString());
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig.Trim().ToLowerInvariant()));
        }
        catch { return false; }
    }

    internal static string Compute(string payload) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseConfig.ApiSecret), Encoding.UTF8.GetBytes(payload)));
}
