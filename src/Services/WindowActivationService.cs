/*
 * Lets any process of the same user and session that opens the same event name bring a window
 * forward. One instance calls Listen with its window, and another calls Signal. The signal wakes a
 * thread-pool wait, which queues Restore on the window's dispatcher. Dispose marks the instance
 * disposed, unregisters the wait and closes the handle.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LorvoVex.Client.Services;

public sealed class WindowActivationService : IDisposable
{
    private readonly EventWaitHandle activationEvent;
    private RegisteredWaitHandle? registration;
    /// <summary>
    /// Volatile because it is written in Dispose and read on thread-pool and dispatcher threads.
    /// </summary>
    private volatile bool disposed;

    public WindowActivationService(string name)
    {
        // Auto-reset: each wake consumes the signal, so several Set calls made before the wait
        // wakes collapse into one restore.
        activationEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            name,
            new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = true });
    }

    public void Signal() => activationEvent.Set();

    public void Listen(Window window)
    {
        // Only one window can be registered per instance.
        if (registration is not null)
        {
            throw new InvalidOperationException("Already listening for window activation.");
        }

        // The wait has no timeout and is not one-shot, so every signal is handled until Dispose
        // unregisters it.
        registration = ThreadPool.RegisterWaitForSingleObject(
            activationEvent,
            (_, _) =>
            {
                // Checked on the pool thread to avoid queuing work after Dispose or dispatcher
                // shutdown, and checked again inside the queued call because either can begin in
                // between.
                if (disposed || window.Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                {
                    if (!disposed && !window.Dispatcher.HasShutdownStarted)
                    {
                        Restore(window);
                    }
                });
            },
            state: null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public static void Restore(Window window)
    {
        // Show makes a hidden window visible, and a minimized one is set to Normal before Activate
        // brings it forward.
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before Unregister so callbacks that are already running or queued see it and skip
        // the restore.
        disposed = true;
        registration?.Unregister(null);
        activationEvent.Dispose();
    }
}
