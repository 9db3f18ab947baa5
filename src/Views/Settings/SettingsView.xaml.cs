/*
 * Code-behind for the settings view that turns title-bar drags, minimize clicks and close clicks
 * into calls on whichever window hosts the control. Drag and close act only when that host is
 * MainWindow; minimize works on any Window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorvoVex.Client.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void SettingsTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Window.GetWindow returns null when the control is not attached to a window, so the
        // pattern match also skips that case.
        if (Window.GetWindow(this) is MainWindow window)
        {
            // MainWindow decides whether a drag may begin, so this handler only forwards the mouse
            // event.
            window.BeginWindowDragIfAllowed(e);
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            // A click handler returns void, so the exit request keeps running after the handler
            // returns; its task is discarded.
            _ = window.RequestApplicationExitAsync();
        }
    }
}
