/*
 * Holds fixed branding strings; the window title and footer text are composed at compile time from
 * the name, developer and website constants.
 */
namespace GalvoVel.App;

public static class AppBranding
{
    public const string AppName = "GalvoVel";
    public const string Developer = "Örnek Geliştirici";
    public const string Website = "www.proxy-vendor.example";
    public const string WebsiteUrl = "https://www.proxy-vendor.example";
    public const string WindowTitle = $"{AppName} - Kurumsal Proxy Sunucu";
    public const string FooterText = $"Geliştirici: {Developer}  ·  {Website}";
}
