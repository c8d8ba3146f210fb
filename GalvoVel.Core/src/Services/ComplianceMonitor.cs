/*
 * Periodically checks that the license is still valid and that no mandatory update is pending, and
 * raises Violation once when either check fails. Start cancels any running loop and launches a new
 * background loop, which waits one minute and then checks every 20 minutes. The license is checked
 * first, and the update check runs only when the license passes. After raising Violation the loop
 * ends, so monitoring resumes only when Start is called again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Licensing;
using GalvoVel.Core.Models;
using GalvoVel.Core.Updates;

namespace GalvoVel.Core.Services;

/// <summary>Lisans bitmiş veya hard zorunlu güncelleme varsa proxy'i durduranlar.</summary>
public class ComplianceMonitor
{
    private readonly Func<ProxySettings> _getSettings;
    private CancellationTokenSource? _cts;

    public event Action<ComplianceViolation>? Violation;

    public ComplianceMonitor(Func<ProxySettings> getSettings) => _getSettings = getSettings;

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = LoopAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // Proxy ilk açıldığında hemen durdurma; 1 dakika tolerans
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            var violation = await RunCheckAsync(ct).ConfigureAwait(false);
            if (violation != null)
            {
                // Handlers run on whatever thread resumed the loop, because the awaits use
                // ConfigureAwait(false).
                Violation?.Invoke(violation);
                return;
            }
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(20), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task<ComplianceViolation?> RunCheckAsync(CancellationToken ct)
    {
        var license = await CheckLicenseAsync(ct).ConfigureAwait(false);
        if (license != null)
            return license;

        return await CheckMandatoryUpdateAsync(ct).ConfigureAwait(false);
    }

    private static async Task<ComplianceViolation?> CheckLicenseAsync(CancellationToken ct)
    {
        var status = await LicenseService.ValidateForEnforcementAsync(ct).ConfigureAwait(false);
        if (status.IsValid)
            return null;

        return new ComplianceViolation
        {
            Kind = ComplianceViolationKind.LicenseInvalid,
            Message = status.Message,
            License = status
        };
    }

    private static async Task<ComplianceViolation?> CheckMandatoryUpdateAsync(CancellationToken ct)
    {
        const int graceHours = 6;
        var online = await UpdateChecker.CheckAsync(
            force: true,
            intervalHours: graceHours,
            ct: ct).ConfigureAwait(false);

        // An online result is used as it stands, with no comparison against the running version.
        if (!online.HasError && online.Mandatory && online.UpdateAvailable)
            return MandatoryViolation(online);

        // When the online result reports an error, the last cached update state decides instead.
        if (online.HasError)
        {
            var cached = UpdateState.GetCached();
            // The cached record must also name a version newer than the running one, so a record
            // saved before this build was installed does not stop the proxy.
            if (cached != null && cached.Mandatory && cached.UpdateAvailable &&
                AppVersion.IsOlderThan(cached.LatestVersion))
                return MandatoryViolation(cached);
        }

        return null;
    }

    private static ComplianceViolation MandatoryViolation(UpdateInfo info) => new()
    {
        Kind = ComplianceViolationKind.MandatoryUpdate,
        Message = $"Zorunlu güncelleme (v{info.LatestVersion}) gerekli. Proxy durduruldu.",
        Update = info
    };
}

public enum ComplianceViolationKind
{
    LicenseInvalid,
    MandatoryUpdate
}

public class ComplianceViolation
{
    public ComplianceViolationKind Kind { get; set; }
    public string Message { get; set; } = "";
    public LicenseStatus? License { get; set; }
    public UpdateInfo? Update { get; set; }
}
