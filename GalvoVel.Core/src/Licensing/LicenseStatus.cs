namespace GalvoVel.Core.Licensing;

public class LicenseStatus
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = "";
}
