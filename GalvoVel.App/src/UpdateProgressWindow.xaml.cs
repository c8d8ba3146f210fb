/*
 * Drives a progress dialog whose status line, bar and percent text are set from outside; with
 * preventClose, every attempt to close it is cancelled.
 */
using System;
using System.Windows;

namespace GalvoVel.App;

public partial class UpdateProgressWindow : Window
{
    private readonly bool _preventClose;

    public UpdateProgressWindow(Window? owner, bool preventClose = false)
    {
        _preventClose = preventClose;
        InitializeComponent();
        Owner = owner;
        if (_preventClose)
            Closing += (_, e) => e.Cancel = true;
    }

    public void SetStatus(string text) => StatusText.Text = text;

    public void SetProgress(long done, long total)
    {
        if (total > 0)
        {
            // Uses integer math, so 512 of 2048 bytes gives 25; Min caps the value at 100 if done
            // exceeds total.
            var pct = (int)Math.Min(100, done * 100 / total);
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = pct;
            PercentText.Text = $"%{pct}  ({FormatBytes(done)} / {FormatBytes(total)})";
        }
        else
        {
            // A total of zero or less switches to an indeterminate bar, showing only the bytes so
            // far or a connecting message.
            ProgressBar.IsIndeterminate = true;
            PercentText.Text = done > 0 ? $"{FormatBytes(done)} indirildi" : "Bağlanılıyor...";
        }
    }

    public void SetIndeterminate(string text)
    {
        StatusText.Text = text;
        ProgressBar.IsIndeterminate = true;
        PercentText.Text = "";
    }

    private static string FormatBytes(long bytes)
    {
        // For example, 1536 gives 1.5 KB and 3145728 gives 3.0 MB.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes / 1048576.0:0.0} MB";
    }
}
