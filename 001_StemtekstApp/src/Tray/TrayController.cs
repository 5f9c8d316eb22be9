using System.Drawing;
using System.Windows.Forms;

namespace Stemtekst.App.Tray;

/// <summary>
/// The notification-area icon and its menu. Its events are raised on the UI thread that made it,
/// but the app still queues its handlers on the dispatcher.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private readonly TrayIconThemeWatcher theme;
    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem updateItem;

    public TrayController(TrayIconThemeWatcher theme)
    {
        this.theme = theme;
        this.updateItem = new ToolStripMenuItem("Start på nytt og oppdater", null, (_, _) => this.UpdateRestartRequested?.Invoke(this, EventArgs.Empty))
        {
            Visible = false,
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Innstillinger", null, (_, _) => this.OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(this.updateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Avslutt", null, (_, _) => this.QuitRequested?.Invoke(this, EventArgs.Empty));

        this.icon = new NotifyIcon { Text = "Stemtekst", ContextMenuStrip = menu, Icon = this.LoadIcon() };
        this.icon.DoubleClick += (_, _) => this.OpenRequested?.Invoke(this, EventArgs.Empty);
        theme.Changed += this.OnThemeChanged;
    }

    public event EventHandler? OpenRequested;

    public event EventHandler? UpdateRestartRequested;

    public event EventHandler? QuitRequested;

    public void Show() => this.icon.Visible = true;

    public void SetUpdateAvailable(bool available) => this.updateItem.Visible = available;

    public void Dispose()
    {
        this.theme.Changed -= this.OnThemeChanged;
        // Hidden first, or Windows leaves a dead icon in the tray until the mouse passes over it.
        this.icon.Visible = false;
        this.icon.ContextMenuStrip?.Dispose();
        this.icon.Icon?.Dispose();
        this.icon.Dispose();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        Icon? old = this.icon.Icon;
        this.icon.Icon = this.LoadIcon();
        old?.Dispose();
    }

    // A dark icon on a light taskbar and a light one on a dark taskbar.
    private Icon LoadIcon()
    {
        string name = this.theme.UsesLightTheme ? "Stemtekst.Tray.tray-dark.ico" : "Stemtekst.Tray.tray-light.ico";
        using Stream stream = typeof(TrayController).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing tray icon resource {name}");
        return new Icon(stream);
    }
}
