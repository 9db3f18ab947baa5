using System.Threading;
using System.Windows;
using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client;

/// <summary>
/// Keeps one instance per user session, builds the main window around MainViewModel and shuts
/// down only when ApplicationExitService approves, since closing the window hides it to the tray.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = "LorvoVex.Client.Instance";
    private const string ActivationEventName = "LorvoVex.Client.Activate";
    private Mutex? instanceMutex;
    private MainViewModel? mainViewModel;
    private TrayIconService? trayIcon;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        instanceMutex = new Mutex(true, InstanceName, out bool createdNew);
        var activationService = new WindowActivationService(ActivationEventName);
        if (!createdNew)
        {
            // The running instance brings its window forward; this one leaves.
            activationService.Signal();
            activationService.Dispose();
            Shutdown();
            return;
        }

        var mainViewModel = this.mainViewModel = new MainViewModel();
        var window = new MainWindow(mainViewModel);
        MainWindow = window;
        activationService.Listen(window);
        var trayIcon = this.trayIcon = new TrayIconService(window, mainViewModel);
        trayIcon.ExitRequested += () => _ = mainViewModel.ApplicationExitService.RequestExitAsync();
        mainViewModel.ApplicationExitService.ShutdownApprovedAsync += async () =>
        {
            await mainViewModel.ShutdownAsync();
            trayIcon.Dispose();
            activationService.Dispose();
            instanceMutex.ReleaseMutex();
            Shutdown();
        };

        // WindowsStartupService registers this argument for the sign-in launch.
        if (e.Args.Contains("--startup"))
        {
            window.WindowState = WindowState.Minimized;
        }

        window.Show();
        await mainViewModel.InitializeAsync();
    }

    /// <summary>
    /// Windows is signing out or shutting down: the window closes without the exit dialog.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        mainViewModel?.ApplicationExitService.AllowShutdownWithoutPrompt();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // After an approved exit ShutdownAsync already ran, so both calls do nothing then.
        mainViewModel?.Dispose();
        trayIcon?.Dispose();
        base.OnExit(e);
    }
}
