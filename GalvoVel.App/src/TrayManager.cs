/*
 * Shows a notification-area icon whose context menu forwards Start, Stop, Show panel, an optional
 * update check and Exit to the main window. SetRunning mirrors the proxy state in the tooltip and
 * menu. SetMandatoryBlock locks the menu during a mandatory update, and its flag stays in force
 * over later SetRunning calls until it is cleared. Dispose hides the icon before releasing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GalvoVel.Core.Infrastructure;

namespace GalvoVel.App;

public class TrayManager : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _window;
    private readonly ToolStripMenuItem _startItem;
    private readonly ToolStripMenuItem _stopItem;
    private readonly ToolStripMenuItem _exitItem;
    /// <summary>
    /// While true, SetRunning keeps both Start and Stop disabled whatever the running state; only
    /// SetMandatoryBlock changes it.
    /// </summary>
    private bool _mandatoryBlock;

    public TrayManager(MainWindow window, Action? onCheckUpdate = null)
    {
        _window = window;
        _icon = new NotifyIcon
        {
            Text = "GalvoVel - Durduruldu",
            Visible = true,
            Icon = LoadTrayIcon()
        };

        _startItem = new ToolStripMenuItem("Başlat", null, (_, _) => _window.StartProxy());
        // Starts disabled to match the initial stopped tooltip.
        _stopItem = new ToolStripMenuItem("Durdur", null, (_, _) => _window.StopProxy()) { Enabled = false };
        _exitItem = new ToolStripMenuItem("Çıkış", null, (_, _) => _window.ExitApplication());

        var showItem = new ToolStripMenuItem("Paneli Göster", null, (_, _) => _window.ShowFromTray());

        _icon.ContextMenuStrip = new ContextMenuStrip();
        var menuItems = new List<ToolStripItem>
        {
            _startItem,
            _stopItem,
            new ToolStripSeparator(),
            showItem,
        };
        // The update item is added only when a callback is supplied, placed between the panel item
        // and the exit separator.
        if (onCheckUpdate is not null)
            menuItems.Add(new ToolStripMenuItem("Güncelleme Kontrol Et", null, (_, _) => onCheckUpdate()));
        menuItems.Add(new ToolStripSeparator());
        menuItems.Add(_exitItem);
        _icon.ContextMenuStrip.Items.AddRange(menuItems.ToArray());
        _icon.DoubleClick += (_, _) => _window.ShowFromTray();
    }

    public void SetRunning(bool running, string status)
    {
        _icon.Text = $"GalvoVel - {status}";
        if (_mandatoryBlock)
        {
            _startItem.Enabled = false;
            _stopItem.Enabled = false;
            return;
        }

        _startItem.Enabled = !running;
        _stopItem.Enabled = running;
    }

    /// <summary>
    /// Clearing the block enables Start and Stop together and resets the tooltip to stopped, until
    /// the next SetRunning sets them from the real state.
    /// </summary>
    public void SetMandatoryBlock(bool blocked)
    {
        _mandatoryBlock = blocked;
        _startItem.Enabled = !blocked;
        _stopItem.Enabled = !blocked;
        _exitItem.Enabled = !blocked;
        _icon.Text = blocked ? "GalvoVel - Zorunlu güncelleme" : "GalvoVel - Durduruldu";
    }

    public void ShowBalloon(string title, string text)
    {
        _icon.ShowBalloonTip(2000, title, text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Tries app-icon.ico in the base folder, then the icon associated with GalvoVel.exe there, and
    /// falls back to the generic application icon if either step fails or yields nothing.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "app-icon.ico");
            if (File.Exists(path))
                return new Icon(path);
        }
        catch { }

        try
        {
            var exePath = Path.Combine(AppContext.BaseDirectory, "GalvoVel.exe");
            return Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
