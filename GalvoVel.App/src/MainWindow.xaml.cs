using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using GalvoVel.Core;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;
using GalvoVel.Core.Updates;

namespace GalvoVel.App;

public partial class MainWindow : Window
{
    private const int MaxLogItems = 500;

    private readonly TrayManager _tray;
    private ProxyHost? _host;
    private bool _exiting;
    private bool _mandatoryBlock;

    private static string StopFlag => Path.Combine(AppPaths.LogsDir, ".proxy-stopped");
    private static string ActiveFlag => Path.Combine(AppPaths.LogsDir, ".proxy-active");

    public MainWindow()
    {
        InitializeComponent();
        Title = AppBranding.WindowTitle;
        FooterText.Text = AppBranding.FooterText;

        // Önce mevcut değer, sonra olaylar (ilk atama kayıt defterine yazmasın).
        RunAtStartupBox.IsChecked = StartupHelper.IsRunAtStartupEnabled();
        RunAtStartupBox.Checked += (_, _) => StartupHelper.SetRunAtStartup(true);
        RunAtStartupBox.Unchecked += (_, _) => StartupHelper.SetRunAtStartup(false);

        _tray = new TrayManager(this, CheckForUpdates);
        UpdateUi();
    }

    public void StartProxy()
    {
        if (_host != null || _mandatoryBlock) return;

        ProxyHost? host = null;
        try
        {
            var settings = ConfigStore.Load();
            host = new ProxyHost(settings);
            // Olaylar arka plan thread'lerinden gelir; UI thread'e aktarılır.
            host.StatsUpdated += s => Dispatcher.BeginInvoke(() => ShowStats(s));
            host.LogEntry += entry => Dispatcher.BeginInvoke(() => AddLog(entry));
            host.HealthChanged += h => Dispatcher.BeginInvoke(() => HealthText.Text = "Sağlık: " + h.Message);
            host.ComplianceFailed += v => Dispatcher.BeginInvoke(() => OnComplianceFailed(v));
            host.Start();

            // İzleyici için bayraklar: durdurma bayrağı silinir, aktif bayrağı yazılır.
            AppPaths.EnsureCreated();
            File.Delete(StopFlag);
            File.WriteAllText(ActiveFlag, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            host?.Dispose();
            MessageBox.Show(ex.Message, AppBranding.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _host = host;
        _tray.SetRunning(true, "Çalışıyor");
        UpdateUi();
        StartWatchdog();
    }

    public void StopProxy()
    {
        _host?.Dispose();
        _host = null;

        // Durdurma bayrağı: izleyici proxy'i yeniden başlatmasın.
        try
        {
            AppPaths.EnsureCreated();
            File.WriteAllText(StopFlag, DateTime.UtcNow.ToString("O"));
            File.Delete(ActiveFlag);
        }
        catch { }

        _tray.SetRunning(false, "Durduruldu");
        UpdateUi();
    }

    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitApplication()
    {
        _exiting = true;
        StopProxy();
        WatchdogHelper.Stop();
        _tray.Dispose();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Pencere kapatılınca tepsiye gizlenir; çıkış yalnızca tepsi menüsünden.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private async void StartWatchdog()
    {
        var (ok, message) = await Task.Run(WatchdogHelper.Start);
        if (!ok)
            MessageBox.Show(message, AppBranding.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnComplianceFailed(ComplianceViolation v)
    {
        StopProxy();
        _tray.ShowBalloon(AppBranding.AppName, v.Message);
        if (v.Kind != ComplianceViolationKind.MandatoryUpdate) return;

        _mandatoryBlock = true;
        _tray.SetMandatoryBlock(true);
        UpdateUi();
        _ = InstallUpdateAsync(v.Update, preventClose: true);
    }

    private async void CheckForUpdates()
    {
        var info = await UpdateChecker.CheckAsync(force: true);
        if (info.HasError)
        {
            MessageBox.Show(info.Error, AppBranding.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!info.UpdateAvailable)
        {
            MessageBox.Show($"GalvoVel güncel (v{info.CurrentVersion}).", AppBranding.AppName);
            return;
        }

        var answer = MessageBox.Show(
            $"Yeni sürüm v{info.LatestVersion} mevcut. Şu anki sürüm: v{info.CurrentVersion}.\n\n" +
            $"{info.ReleaseNotes}\n\nİndirip kurulsun mu?",
            AppBranding.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
            await InstallUpdateAsync(info, preventClose: false);
    }

    private async Task InstallUpdateAsync(UpdateInfo info, bool preventClose)
    {
        // Hiç gösterilmemiş pencere sahip (owner) olamaz.
        var win = new UpdateProgressWindow(IsVisible ? this : null, preventClose);
        win.SetStatus("Güncelleme indiriliyor...");
        win.Show();
        try
        {
            var path = await UpdateApplier.DownloadAsync(info,
                new Progress<(long done, long total)>(p => win.SetProgress(p.done, p.total)));
            win.SetIndeterminate("Kuruluyor...");
            if (_host != null)
                StopProxy();
            UpdateApplier.ApplyAndExit(path);
            ExitApplication();
        }
        catch (Exception ex)
        {
            if (preventClose)
            {
                // Zorunlu güncellemede pencere kapatılamaz; hata orada gösterilir.
                win.SetStatus("Güncelleme başarısız: " + ex.Message);
                return;
            }
            win.Close();
            MessageBox.Show("Güncelleme başarısız: " + ex.Message, AppBranding.AppName,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowStats(ServerStats s)
    {
        StatsText.Text =
            $"Aktif bağlantı: {s.ActiveConnections}\n" +
            $"Gönderilen: {s.TotalBytesSent:N0} bayt   Alınan: {s.TotalBytesReceived:N0} bayt\n" +
            $"Önbellek isabet: {s.CacheHits}   Iska: {s.CacheMisses}\n" +
            $"Başlangıç: {s.StartedAt:dd.MM.yyyy HH:mm:ss}";
    }

    private void AddLog(AccessLogEntry e)
    {
        // En yeni en üstte; liste sınırlı tutulur.
        LogList.Items.Insert(0,
            $"{e.Timestamp:HH:mm:ss}  {e.ClientIp}  {e.Username}  {e.Protocol}  {e.Target}  {e.Action}");
        if (LogList.Items.Count > MaxLogItems)
            LogList.Items.RemoveAt(MaxLogItems);
    }

    private void UpdateUi()
    {
        var running = _host != null;
        StatusText.Text = _mandatoryBlock ? "Durum: Zorunlu güncelleme gerekli"
            : running ? "Durum: Çalışıyor" : "Durum: Durduruldu";
        StartButton.IsEnabled = !running && !_mandatoryBlock;
        StopButton.IsEnabled = running && !_mandatoryBlock;
    }

    private void StartButton_Click(object sender, RoutedEventArgs e) => StartProxy();

    private void StopButton_Click(object sender, RoutedEventArgs e) => StopProxy();
}
