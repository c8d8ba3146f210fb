using System;
using System.IO;
using System.Linq;
using System.Windows;
using GalvoVel.Core.Updates;

namespace GalvoVel.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Veri klasörü çalışma dizinidir; Run anahtarından açılınca System32 olur.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        var window = new MainWindow();

        // İzleyici (--recovery) veya güncelleme sonrası: proxy'i başlat, tepside kal.
        var afterUpdate = File.Exists(UpdateApplier.UpdateRestartFlag);
        if (afterUpdate)
            File.Delete(UpdateApplier.UpdateRestartFlag);

        if (e.Args.Contains("--recovery") || afterUpdate)
            window.StartProxy();
        else
            window.Show();
    }
}
