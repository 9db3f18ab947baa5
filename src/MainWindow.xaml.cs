using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client;

/// <summary>
/// Borderless shell; the views draw their own title bars and call back here to drag and exit.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel mainViewModel;

    public MainWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();
        this.mainViewModel = mainViewModel;
        DataContext = mainViewModel;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                mainViewModel.NotifyWindowRestored();
            }
        };
    }

    public void BeginWindowDragIfAllowed(MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, and a maximized window stays put.
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed && WindowState == WindowState.Normal)
        {
            DragMove();
        }
    }

    public Task RequestApplicationExitAsync() => mainViewModel.ApplicationExitService.RequestExitAsync(this);

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && mainViewModel.AppSettings.MinimizeToTray)
        {
            Hide();
            mainViewModel.NotifyWindowHidden();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Alt+F4 and the like go through the same confirmation as the exit button.
        if (!mainViewModel.ApplicationExitService.IsShutdownInProgress)
        {
            e.Cancel = true;
            _ = RequestApplicationExitAsync();
        }

        base.OnClosing(e);
    }
}
