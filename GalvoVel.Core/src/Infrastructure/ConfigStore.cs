using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Infrastructure;

public static class ConfigStore
{
    public static string SettingsFile => Path.Combine(AppPaths.DataRoot, "settings.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Dosya yoksa varsayılanlar; bozuk dosya JsonException fırlatır.</summary>
    public static ProxySettings Load()
    {
        if (!File.Exists(SettingsFile))
            return new ProxySettings();
        return JsonSerializer.Deserialize<ProxySettings>(File.ReadAllText(SettingsFile), JsonOpts)
               ?? throw new JsonException("settings.json boş");
    }
}
