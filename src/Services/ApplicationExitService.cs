/*
 * Coordinates application exit along two paths. One is a user exit confirmed through a dialog
 * built in code; the other is an update exit that disconnects the VPN, starts an installer and
 * then shuts down. Both paths share isExitRequestActive, claimed with Interlocked so only one
 * request runs at a time, and isShutdownInProgress, which once set turns away every later request
 * and leaves the claim held. Before shutting down, each path disconnects the dashboard's VPN when
 * it is not Disconnected. It then awaits ShutdownApprovedAsync if a handler is attached, or calls
 * Application.Shutdown otherwise.
 */
using LorvoVex.Client.Models;
using LorvoVex.Client.ViewModels;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorvoVex.Client.Services;

public sealed class ApplicationExitService
{
    private readonly DashboardViewModel dashboardViewModel;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can claim it; 1 means a request is
    /// running, and it returns to 0 only when a request ends without starting shutdown.
    /// </summary>
    private int isExitRequestActive;
    /// <summary>
    /// Nothing here sets this back to false, so once shutdown starts, no further exit request is
    /// accepted.
    /// </summary>
    private bool isShutdownInProgress;

    public ApplicationExitService(DashboardViewModel dashboardViewModel) => this.dashboardViewModel = dashboardViewModel;

    /// <summary>
    /// A subscriber replaces the default Application.Shutdown call. Invoking a multicast delegate
    /// runs every subscriber but returns only the last one's Task, which is the one awaited.
    /// </summary>
    public event Func<Task>? ShutdownApprovedAsync;

    public bool IsShutdownInProgress => isShutdownInProgress;

    public async Task RequestExitAsync(Window? owner = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the call is re-posted to the dispatcher. InvokeAsync yields a
        // Task<Task>, so the inner await gets the recursive call's task and the outer await waits
        // for it to finish.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            await (await dispatcher.InvokeAsync(() => RequestExitAsync(owner)).Task.ConfigureAwait(false));
            return;
        }

        // Exchange stores 1 and returns the previous value, so a second caller sees 1 and leaves
        // without opening another dialog.
        if (isShutdownInProgress || Interlocked.Exchange(ref isExitRequestActive, 1) == 1)
        {
            return;
        }

        try
        {
            owner ??= Application.Current?.MainWindow;
            // Dropping a hidden owner makes CreateExitDialog center the dialog on the screen
            // instead of on an invisible window.
            if (owner is not null && !owner.IsVisible)
            {
                owner = null;
            }

            if (!ShowExitConfirmation(owner))
            {
                return;
            }

            // Set before disconnecting so the finally block keeps the claim held even if
            // DisconnectAsync throws, and new requests return at once.
            isShutdownInProgress = true;
            if (dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected)
            {
                await dashboardViewModel.DisconnectAsync();
            }

            var approvedHandlers = ShutdownApprovedAsync;
            if (approvedHandlers is not null)
            {
                await approvedHandlers();
            }
            else
            {
                Application.Current?.Shutdown();
            }
        }
        finally
        {
            // After a declined dialog the claim is released so the user can ask to exit again;
            // once shutdown has begun it stays at 1.
            if (!isShutdownInProgress)
            {
                Interlocked.Exchange(ref isExitRequestActive, 0);
            }
        }

    }

    /// <summary>
    /// Later calls to either request method return immediately, without a dialog or disconnect.
    /// </summary>
    public void AllowShutdownWithoutPrompt() => isShutdownInProgress = true;

    /// <summary>
    /// Returns true only after the installer has started and shutdown is handed off. It returns
    /// false when busy, when shutting down, when connecting, when disconnect is declined, or when
    /// disconnect leaves the state connected. Cancellation surfaces as OperationCanceledException.
    /// Unlike RequestExitAsync, it does not marshal itself onto the dispatcher.
    /// </summary>
    internal async Task<bool> RequestUpdateExitAsync(
        Action startInstaller,
        CancellationToken cancellationToken,
        Func<bool>? confirmDisconnect = null)
    {
        if (isShutdownInProgress || Interlocked.Exchange(ref isExitRequestActive, 1) == 1)
        {
            return false;
        }

        var sessionEnding = false;
        try
        {
            // A connection still being set up makes the update wait rather than interrupting it.
            if (dashboardViewModel.ConnectionState == VpnConnectionStatus.Connecting)
            {
                return false;
            }

            // The prompt is shown only when Connected; a supplied confirmDisconnect is used in
            // place of the message box.
            if (dashboardViewModel.ConnectionState == VpnConnectionStatus.Connected &&
                !(confirmDisconnect ?? ConfirmUpdateDisconnect)())
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            dashboardViewModel.SetSessionEnding(true);
            // Records that the view model was told the session is ending, so finally can undo it
            // on any early return or exception.
            sessionEnding = true;
            if (dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected)
            {
                await dashboardViewModel.DisconnectAsync();
                // If the disconnect did not reach Disconnected, the update is abandoned; finally
                // restores the session flag and releases the claim.
                if (dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected)
                {
                    return false;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // isShutdownInProgress is set only after this returns, so an installer that throws
            // still lets finally undo the session flag and release the claim.
            startInstaller();
            isShutdownInProgress = true;
            var approvedHandlers = ShutdownApprovedAsync;
            if (approvedHandlers is not null)
            {
                await approvedHandlers();
            }
            else
            {
                ShutdownApplication();
            }
            return true;
        }
        finally
        {
            // Once shutdown is underway the view model is left in its session-ending state.
            if (!isShutdownInProgress)
            {
                if (sessionEnding)
                {
                    dashboardViewModel.SetSessionEnding(false);
                }
                Interlocked.Exchange(ref isExitRequestActive, 0);
            }
        }
    }

    /// <summary>
    /// Kept out of the update path's body so that path compiles and runs where WPF is not
    /// loaded; WPF is reached only when no handler takes the shutdown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShutdownApplication() => Application.Current?.Shutdown();

    /// <summary>
    /// Yes/No prompt that defaults to No; only an explicit Yes counts as consent.
    /// </summary>
    private static bool ConfirmUpdateDisconnect() =>
        System.Windows.MessageBox.Show(
            "\uC5C5\uB370\uC774\uD2B8 \uC911\uC5D0\uB294 \uC774 PC\uC758 VPN \uC5F0\uACB0\uC774 \uC7A0\uC2DC \uB04A\uAE41\uB2C8\uB2E4. \uC124\uCE58 \uD6C4 LorvoVex\uC774 \uB2E4\uC2DC \uC5F4\uB9BD\uB2C8\uB2E4. \uACC4\uC18D\uD558\uC2DC\uACA0\uC2B5\uB2C8\uAE4C?",
            "LorvoVex \uC5C5\uB370\uC774\uD2B8",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    private bool ShowExitConfirmation(Window? owner)
    {
        var dialog = CreateExitDialog(owner, dashboardViewModel.ConnectionState != VpnConnectionStatus.Disconnected);
        // ShowDialog returns a nullable bool, so any outcome other than true, including closing
        // without pressing a button, counts as declining.
        return dialog.ShowDialog() == true;
    }

    private static Window CreateExitDialog(Window? owner, bool isVpnActive)
    {
        // The longer message is chosen when the VPN is not Disconnected.
        var message = isVpnActive
            ? "\uD504\uB85C\uADF8\uB7A8\uC744 \uC885\uB8CC\uD558\uC2DC\uACA0\uC2B5\uB2C8\uAE4C?\n\uD604\uC7AC VPN \uC5F0\uACB0\uB3C4 \uD574\uC81C\uB429\uB2C8\uB2E4."
            : "\uD504\uB85C\uADF8\uB7A8\uC744 \uC885\uB8CC\uD558\uC2DC\uACA0\uC2B5\uB2C8\uAE4C?";
        // WPF only accepts AllowsTransparency with WindowStyle None. Together with the transparent
        // background, this leaves only the rounded card visible.
        var dialog = new Window
        {
            Title = "LorvoVex",
            Width = 360,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            Background = Brushes.Transparent,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            FontFamily = new FontFamily(new Uri("pack://application:,,,/LorvoVex.Client;component/"), "./Assets/Fonts/#Pretendard Variable"),
            Owner = owner,
        };
        // The merged dictionary lets FindResource("ClientButton") below resolve; FindResource
        // throws if the key is absent.
        dialog.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/LorvoVex.Client;component/Assets/Styles/ClientLight.xaml"),
        });

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(201, 218, 239)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22),
        };
        var stack = new StackPanel();
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        brand.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/LorvoVex.Client;component/Assets/Images/lorvovex_symbol.png")),
            Width = 30,
            Height = 30,
        });
        var brandText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(24, 41, 66)),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two runs let the second half of the brand text take the blue accent.
        brandText.Inlines.Add(new Run("Lorvo"));
        brandText.Inlines.Add(new Run("Vex") { Foreground = new SolidColorBrush(Color.FromRgb(8, 106, 242)) });
        brand.Children.Add(brandText);
        stack.Children.Add(brand);
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Color.FromRgb(66, 85, 112)),
            FontSize = 15,
            LineHeight = 23,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22),
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var style = (Style)dialog.FindResource("ClientButton");
        var cancel = CreateDialogButton("\uCDE8\uC18C", false, style);
        var exit = CreateDialogButton("\uC885\uB8CC", true, style);
        cancel.Click += (_, _) =>
        {
            // Setting DialogResult is what makes ShowDialog return this value to
            // ShowExitConfirmation.
            dialog.DialogResult = false;
            dialog.Close();
        };
        exit.Click += (_, _) =>
        {
            dialog.DialogResult = true;
            dialog.Close();
        };
        actions.Children.Add(cancel);
        actions.Children.Add(exit);
        stack.Children.Add(actions);
        card.Child = stack;
        dialog.Content = card;
        return dialog;
    }

    /// <summary>
    /// Local brush and size values take precedence over the shared style's setters. The primary
    /// button gets the blue fill and white text, and the left margin spaces the two buttons apart.
    /// </summary>
    private static Button CreateDialogButton(string text, bool isPrimary, Style style) => new()
    {
        Content = text,
        Style = style,
        Width = 88,
        Height = 40,
        FontSize = 14,
        Margin = new Thickness(8, 0, 0, 0),
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(isPrimary
            ? Color.FromRgb(8, 106, 242)
            : Color.FromRgb(204, 217, 233)),
        Cursor = System.Windows.Input.Cursors.Hand,
        Foreground = isPrimary
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(24, 41, 66)),
        Background = isPrimary
            ? new SolidColorBrush(Color.FromRgb(8, 106, 242))
            : Brushes.White,
    };
}
