/*
 * Drives the dashboard's connection visuals from the view model's ConnectionState and handles the
 * custom title bar's drag, minimize and close. While loaded, the view listens to the view model's
 * PropertyChanged and to SystemParameters.StaticPropertyChanged, and moves the first listener
 * whenever DataContext changes. A state change, a change to the system animation setting, a
 * visibility change or a new view model all lead to ApplyConnectionAppearance. That method stops
 * running animations, sets the static look for the state, and then starts looping animations only
 * when the control is loaded, visible and allowed to animate.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorvoVex.Client.Models;
using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client.Views.Dashboard;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged is subscribed, kept so the handler can be detached
    /// before switching or on unload.
    /// </summary>
    private DashboardViewModel? viewModel;

    public DashboardView()
    {
        InitializeComponent();

        // Paired with Unloaded: a handler left on the static SystemParameters event would keep
        // this view reachable after it is unloaded.
        Loaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            AttachViewModel(DataContext as DashboardViewModel);
        };
        Unloaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            AttachViewModel(null);
        };
        // Changes before Loaded are skipped because the Loaded handler reads the current
        // DataContext itself.
        DataContextChanged += (_, _) =>
        {
            if (IsLoaded)
            {
                AttachViewModel(DataContext as DashboardViewModel);
            }
        };
        // Hiding the view clears the loops and showing it restarts them, because
        // ApplyConnectionAppearance stops before animating while IsVisible is false.
        IsVisibleChanged += (_, _) => UpdateConnectionAnimation();
    }

    private void DashboardTitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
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

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.RequestApplicationExitAsync();
        }
    }

    /// <summary>
    /// Detaches from the old view model before attaching next, so a replaced one no longer triggers
    /// updates; next is null on unload, which renders the Disconnected look.
    /// </summary>
    private void AttachViewModel(DashboardViewModel? next)
    {
        if (viewModel is not null)
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        viewModel = next;

        if (viewModel is not null)
        {
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        UpdateConnectionAnimation();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardViewModel.ConnectionState))
        {
            UpdateConnectionAnimation();
        }
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            UpdateConnectionAnimation();
        }
    }

    /// <summary>
    /// Reads the setting on every call, so a change to it takes effect immediately.
    /// </summary>
    private void UpdateConnectionAnimation()
    {
        ApplyConnectionAppearance(SystemParameters.ClientAreaAnimation);
    }

    private void ApplyConnectionAppearance(bool allowAnimation)
    {
        // Passing null removes a running animation so the local values set below show; without it
        // a leftover loop would keep overriding them.
        ConnectionPulse.BeginAnimation(OpacityProperty, null);
        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        var activityBars = new[] { ActivityOne, ActivityTwo, ActivityThree };
        foreach (var bar in activityBars)
        {
            bar.BeginAnimation(OpacityProperty, null);
            bar.Opacity = 0.45;
        }

        PulseScale.ScaleX = PulseScale.ScaleY = 1;
        ConnectionPulse.Opacity = 0;

        // With no view model the view shows Disconnected: logo at 0.6 opacity and the pale
        // outline.
        var state = viewModel?.ConnectionState ?? VpnConnectionStatus.Disconnected;
        var connected = state == VpnConnectionStatus.Connected;
        var connecting = state == VpnConnectionStatus.Connecting;

        ConnectedBadge.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // Hidden keeps the progress indicator's layout space, while the badge collapses and frees
        // its space.
        ConnectingProgress.Visibility = connecting ? Visibility.Visible : Visibility.Hidden;
        ConnectionLogo.Opacity = connected || connecting ? 1 : 0.6;
        ConnectionOutline.Stroke = new SolidColorBrush(
            connected ? Color.FromRgb(11, 153, 134)
                : connecting ? Color.FromRgb(125, 173, 238)
                : Color.FromRgb(204, 218, 234));

        // The static appearance above is applied even when animation is not allowed.
        if (!IsLoaded || !IsVisible || !allowAnimation)
        {
            return;
        }

        if (connecting)
        {
            // 연결 중 — 막대 그래프가 시차를 두고 오르내린다.
            for (var index = 0; index < activityBars.Length; index++)
            {
                // Bars start at 0s, 0.18s and 0.36s. Each 1.35s cycle rises from 0.15 to 1 by
                // 0.35s, falls to 0.15 by 0.8s, then holds until 1.35s. The equal period keeps the
                // stagger.
                var activity = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(1.35),
                    BeginTime = TimeSpan.FromSeconds(index * 0.18),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                activity.KeyFrames.Add(new LinearDoubleKeyFrame(
                    0.15, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                activity.KeyFrames.Add(new EasingDoubleKeyFrame(
                    1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.35)),
                    new SineEase()));
                activity.KeyFrames.Add(new EasingDoubleKeyFrame(
                    0.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.8)),
                    new SineEase()));
                activityBars[index].BeginAnimation(OpacityProperty, activity);
            }
        }
        else if (connected)
        {
            // 연결됨 — 영역이 부드럽게 번지는 은은한 숨결.
            ConnectionPulse.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.55, 0, TimeSpan.FromSeconds(2.6))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                });
            // Same 2.6s period as the opacity fade. Without AutoReverse, the scale snaps from 1.18
            // back to 1 at each repeat, when the pulse opacity has just reached 0.
            var breathe = new DoubleAnimation(1, 1.18, TimeSpan.FromSeconds(2.6))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // The same animation drives both axes, so the pulse scales uniformly.
            PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, breathe);
            PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, breathe);
        }
    }
}
