/*
 * The notification-area icon that Program.cs runs on its tray thread. Its text names the default
 * printer; its menu shows the pairing code, toggles the pause flag, installs an available update
 * and exits. Exiting stops the web host through the lifetime, and a host stopped by other means
 * (Ctrl+C) ends the tray too, so Main returns.
 */
using System.Drawing;
using System.Windows.Forms;
using WhatnotWatcher.Services;

internal sealed class StreamTagTrayApplicationContext : ApplicationContext
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly LabelPrinterService _printer;
    private readonly DesktopPauseService _pause;
    private readonly BridgeAuthService _bridge;
    private readonly UpdateService _updates;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _pauseItem;
    private readonly ToolStripMenuItem _updateItem;
    private readonly CancellationTokenRegistration _stopping;

    public StreamTagTrayApplicationContext(
        IHostApplicationLifetime lifetime,
        LabelPrinterService printer,
        DesktopPauseService pause,
        BridgeAuthService bridge,
        UpdateService updates)
    {
        _lifetime = lifetime;
        _printer = printer;
        _pause = pause;
        _bridge = bridge;
        _updates = updates;

        _pauseItem = new ToolStripMenuItem("Pause printing", null, (_, _) => _pause.Toggle());
        _updateItem = new ToolStripMenuItem("Install update", null, async (_, _) => await InstallUpdateAsync());
        _menu.Items.Add(new ToolStripMenuItem("Show pairing code", null, (_, _) => ShowPairingCode()));
        _menu.Items.Add(_pauseItem);
        _menu.Items.Add(_updateItem);
        _menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => _lifetime.StopApplication()));
        _menu.Opening += (_, _) => RefreshMenu();

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            ContextMenuStrip = _menu
        };
        RefreshMenu();
        _icon.Visible = true;

        // The menu is a control, so the Windows Forms context is current here; ExitThread must
        // run on the tray thread.
        var trayContext = SynchronizationContext.Current;
        _stopping = _lifetime.ApplicationStopping.Register(() =>
        {
            if (trayContext is null) ExitThread();
            else trayContext.Post(_ => ExitThread(), null);
        });
    }

    private void RefreshMenu()
    {
        string printerText;
        try
        {
            printerText = "Printer: " + _printer.GetDefaultPrinterName();
        }
        catch (Exception)
        {
            printerText = "No label printer";
        }

        var text = "StreamTag - " + printerText;
        // Windows refuses notify-icon text longer than 63 characters.
        _icon.Text = text.Length > 63 ? text[..63] : text;
        _pauseItem.Checked = _pause.IsPaused;
        _updateItem.Visible = _updates.GetStatus().UpdateAvailable;
    }

    private void ShowPairingCode()
    {
        var code = _bridge.CreatePairingCode();
        MessageBox.Show(
            $"Pairing code: {code}. Enter it in the browser extension within five minutes.",
            "StreamTag pairing");
    }

    private async Task InstallUpdateAsync()
    {
        if (await _updates.InstallAsync(CancellationToken.None))
        {
            _lifetime.StopApplication();
            return;
        }

        MessageBox.Show(_updates.GetStatus().Message ?? "The update could not be installed.", "StreamTag update");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _stopping.Dispose();
            _icon.Dispose();
            _menu.Dispose();
        }

        base.Dispose(disposing);
    }
}
