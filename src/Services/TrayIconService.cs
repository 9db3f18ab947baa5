/*
 * Shows a notification-area icon whose context menu can restore the main window, open settings,
 * run the dashboard's connect command and request exit. The status line and the connection item
 * mirror the dashboard view model. They are refreshed when the menu opens and when one of three
 * dashboard properties changes. Exit is only raised as ExitRequested for the owner to handle.
 * Dispose unsubscribes from the view model, hides the icon and releases the menu and the loaded
 * Icon.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly MainViewModel mainViewModel;
    private readonly Window owner;
    /// <summary>
    /// Disabled label line whose text is rewritten by every UpdateMenuItems call.
    /// </summary>
    private readonly ToolStripMenuItem statusMenuItem;
    /// <summary>
    /// Its text follows ConnectButtonText, and it is enabled only while ConnectCommand.CanExecute
    /// is true.
    /// </summary>
    private readonly ToolStripMenuItem connectionMenuItem;
    private readonly NotifyIcon notifyIcon;
    private readonly Icon trayIcon;
    private bool disposed;

    public TrayIconService(Window owner, MainViewModel mainViewModel)
    {
        this.owner = owner;
        this.mainViewModel = mainViewModel;
        statusMenuItem = new ToolStripMenuItem { Enabled = false };
        connectionMenuItem = new ToolStripMenuItem();
        connectionMenuItem.Click += (_, _) => ToggleConnection();

        var menu = new ContextMenuStrip();
        menu.Opening += OnContextMenuOpening;
        menu.Items.Add(new ToolStripMenuItem("LorvoVex") { Enabled = false });
        menu.Items.Add(statusMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(CreateMenuItem("열기", (_, _) => ShowWindow()));
        menu.Items.Add(CreateMenuItem("설정", (_, _) => ShowSettings()));
        menu.Items.Add(connectionMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        // Exit only raises ExitRequested, so nothing happens when no handler is attached.
        menu.Items.Add(CreateMenuItem("종료", (_, _) => ExitRequested?.Invoke()));

        trayIcon = LoadTrayIcon();
        notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = trayIcon,
            Text = "LorvoVex",
            Visible = true
        };
        notifyIcon.DoubleClick += (_, _) => ShowWindow();
        // Removed again in Dispose; otherwise the view model's event would keep referencing this
        // service and keep updating disposed menu items.
        mainViewModel.DashboardViewModel.PropertyChanged += OnDashboardPropertyChanged;
        // Initial sync so the menu shows the current state before any notification arrives.
        UpdateMenuItems();
    }

    public event Action? ExitRequested;

    public void ShowWindow() => WindowActivationService.Restore(owner);

    public void ShowSettings()
    {
        // Navigates first, so the window already shows the settings page when it is restored.
        mainViewModel.NavigationService.NavigateTo<SettingsViewModel>();
        ShowWindow();
    }

    private static ToolStripMenuItem CreateMenuItem(string text, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += onClick;
        return item;
    }

    private void ToggleConnection()
    {
        // Checks CanExecute again, so a click on an item that was enabled when drawn does nothing
        // once the command has become unavailable.
        if (mainViewModel.DashboardViewModel.ConnectCommand.CanExecute(null))
        {
            mainViewModel.DashboardViewModel.ConnectCommand.Execute(null);
        }
    }

    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        // Refreshing on open catches CanExecute changes that arrive without one of the watched
        // property notifications.
        UpdateMenuItems();
    }

    private void OnDashboardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property names trigger a refresh; all other dashboard changes are
        // ignored.
        if (e.PropertyName is nameof(DashboardViewModel.ConnectionState)
            or nameof(DashboardViewModel.ConnectButtonText)
            or nameof(DashboardViewModel.CanUseConnectionControl))
        {
            UpdateMenuItems();
        }
    }

    private void UpdateMenuItems()
    {
        connectionMenuItem.Enabled = mainViewModel.DashboardViewModel.ConnectCommand.CanExecute(null);
        statusMenuItem.Text = $"현재 상태: {GetStatusText()}";
        connectionMenuItem.Text = mainViewModel.DashboardViewModel.ConnectButtonText;
    }

    private string GetStatusText()
    {
        return mainViewModel.DashboardViewModel.ConnectionStateText;
    }

    public void Dispose()
    {
        // A second call returns early, so the unsubscribe and disposals run only once.
        if (disposed)
        {
            return;
        }

        mainViewModel.DashboardViewModel.PropertyChanged -= OnDashboardPropertyChanged;
        // Hidden before disposal so the icon leaves the notification area right away.
        notifyIcon.Visible = false;
        // Disposing the NotifyIcon only lets go of its menu, so the menu is disposed here.
        notifyIcon.ContextMenuStrip?.Dispose();
        notifyIcon.Dispose();
        trayIcon.Dispose();
        disposed = true;
    }

    private static Icon LoadTrayIcon()
    {
        // Loads the packed icon resource; when the lookup returns null, a clone of the system
        // application icon is used instead.
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/Icons/lorvovex.ico", UriKind.Absolute));
        if (resource is null)
        {
            // Dispose later disposes trayIcon, so a clone is returned rather than the shared
            // SystemIcons object.
            return (Icon)SystemIcons.Application.Clone();
        }

        // The stream-based source is disposed when the method returns; the clone is what trayIcon
        // holds until Dispose.
        using var source = new Icon(resource.Stream);
        return (Icon)source.Clone();
    }
}
