using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Services;
using GalvoVel.Core.Updates;
using Xunit;
using static GalvoVel.Tests.TestRun;

namespace GalvoVel.Tests;

/// <summary>The vendor API on loopback (GALVOVEL_API_URL): refuses every licence, answers update.php with UpdateAnswer.</summary>
public static class FakeVendor
{
    private static readonly HttpListener Listener = new();
    public static readonly string Url;
    public static string UpdateAnswer = "{}";
    public static readonly byte[] Setup = Encoding.ASCII.GetBytes(new string('s', 200_000));

    static FakeVendor()
    {
        Url = $"http://127.0.0.1:{FreePort()}/api/";
        Listener.Prefixes.Add(Url);
        Listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await Listener.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath.EndsWith("license.php") ? Signed(new JsonObject { ["valid"] = false, ["message"] = "kayıtsız makine" })
                    : ctx.Request.Url.AbsolutePath.EndsWith("update.php") ? Encoding.UTF8.GetBytes(UpdateAnswer) : Setup;
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
    }

    public static byte[] Signed(JsonObject answer)
    {
        answer["sig"] = ApiSignature.Compute(answer.ToJsonString());
        return Encoding.UTF8.GetBytes(answer.ToJsonString());
    }
}

public class LicensingTests
{
    [Fact]
    public async Task Update_check_accepts_a_signed_mandatory_update_and_refuses_a_tampered_one()
    {
        var answer = new JsonObject { ["updateAvailable"] = true, ["latestVersion"] = "9.1.0", ["downloadUrl"] = FakeVendor.Url + "setup.exe", ["mandatory"] = true };
        FakeVendor.UpdateAnswer = Encoding.UTF8.GetString(FakeVendor.Signed(answer));
        var info = await UpdateChecker.CheckAsync(force: true);
        Assert.Null(info.Error);
        Assert.True(info.UpdateAvailable && info.Mandatory);
        Assert.Equal(("9.1.0", "1.0.0"), (info.LatestVersion, info.CurrentVersion));
        var cached = UpdateState.GetCached();
        Assert.True(cached.UpdateAvailable && cached.Mandatory && cached.LatestVersion == "9.1.0");

        cached.LatestVersion = "1.0.0"; // güncelleme kuruldu, sonuç aralık içinde önbellekten gelir
        UpdateState.Save(cached);
        Assert.False((await UpdateChecker.CheckAsync()).UpdateAvailable);

        FakeVendor.UpdateAnswer = FakeVendor.UpdateAnswer.Replace("9.1.0", "9.2.0");
        Assert.Equal("Güncelleme yanıt imzası geçersiz.", (await UpdateChecker.CheckAsync(force: true)).Error);
    }

    [Fact]
    public async Task Update_download_saves_the_file_and_reports_progress_to_its_length()
    {
        var reports = new List<(long done, long total)>();
        var path = await UpdateApplier.DownloadAsync(new UpdateInfo { LatestVersion = "9.1.0", DownloadUrl = FakeVendor.Url + "setup.exe" },
            new SyncProgress(reports.Add));
        Assert.Equal(FakeVendor.Setup, File.ReadAllBytes(path));
        Assert.Equal((FakeVendor.Setup.Length, FakeVendor.Setup.Length), reports.Last());
    }

    private sealed class SyncProgress(Action<(long, long)> report) : IProgress<(long, long)>
    {
        public void Report((long, long) value) => report(value);
    }

    [Fact]
    public async Task Refused_licence_raises_compliance_failure_at_the_first_check()
    {
        using var host = Start(Settings());
        var failed = new TaskCompletionSource<ComplianceViolation>();
        host.ComplianceFailed += v => failed.TrySetResult(v);
        var violation = await failed.Task.WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal(ComplianceViolationKind.LicenseInvalid, violation.Kind);
        Assert.Equal("Lisans reddedildi: kayıtsız makine", violation.Message);
        Assert.False(violation.License!.IsValid);
    }
}
