/*
 * Code-behind for the login form: title-bar actions, a show/hide password toggle and
 * Enter-to-submit. The password is copied into LoginViewModel.Password by code, from
 * PasswordChanged and again just before submitting. A masked PasswordBox and a plain TextBox are
 * kept in sync, and syncingPassword suppresses the echo that each programmatic write would cause.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client.Views.Login;

public partial class LoginView : UserControl
{
    /// <summary>
    /// True while code writes one password control from the other, so the resulting change event
    /// does not write back.
    /// </summary>
    private bool syncingPassword;

    public LoginView()
    {
        InitializeComponent();

        // Leaving the view re-masks the password and empties the plain text box.
        Unloaded += (_, _) => SetPasswordVisible(false);
    }

    private void LoginTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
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

    /// <summary>
    /// If the host is not MainWindow, the application shuts down directly.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            _ = window.RequestApplicationExitAsync();
        }
        else
        {
            Application.Current.Shutdown();
        }
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (syncingPassword)
        {
            return;
        }

        // The text is mirrored only while the plain box is shown; otherwise that box stays empty.
        if (PasswordRevealBox is not null && PasswordRevealBox.Visibility == Visibility.Visible)
        {
            syncingPassword = true;
            PasswordRevealBox.Text = PasswordInput.Password;
            syncingPassword = false;
        }

        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }

    private void PasswordRevealBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits in the plain box go to PasswordInput, whose PasswordChanged then updates the view
        // model and echoes back under the flag.
        if (syncingPassword || PasswordRevealBox.Visibility != Visibility.Visible)
        {
            return;
        }

        PasswordInput.Password = PasswordRevealBox.Text;
    }

    private void PasswordVisibilityButton_Click(object sender, RoutedEventArgs e)
    {
        SetPasswordVisible(PasswordRevealBox.Visibility != Visibility.Visible);
    }

    /// <summary>
    /// The flag stays set for the whole switch, so filling or clearing the text box does not write
    /// into PasswordInput.
    /// </summary>
    private void SetPasswordVisible(bool visible)
    {
        syncingPassword = true;

        PasswordRevealBox.Text = visible ? PasswordInput.Password : string.Empty;
        PasswordRevealBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PasswordInput.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        PasswordEyeIcon.Data = (System.Windows.Media.Geometry)FindResource(
            visible ? "PasswordEyeOpen" : "PasswordEyeClosed");
        PasswordVisibilityButton.ToolTip = visible ? "비밀번호 숨기기" : "비밀번호 보기";
        // The accessible name follows the tooltip, so screen readers announce the current action.
        AutomationProperties.SetName(PasswordVisibilityButton, (string)PasswordVisibilityButton.ToolTip);

        syncingPassword = false;
    }

    private void LoginInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not LoginViewModel viewModel)
        {
            return;
        }

        if (sender is TextBox textBox)
        {
            // Pushes the focused text box's value to its binding source first, in case that
            // binding has not updated yet.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // Copied again so the command sees the current password whichever field has focus.
        viewModel.Password = PasswordInput.Password;

        if (viewModel.LoginCommand.CanExecute(null))
        {
            viewModel.LoginCommand.Execute(null);
        }

        // Marks Enter as handled so it is not processed further after the command runs.
        e.Handled = true;
    }
}
