/*
 * Keeps the client's preferences and portal URLs in memory, raises change notifications for them,
 * and stores them as indented JSON. InitializeAsync loads the file through ApplySettings, or uses
 * defaults if loading throws. It then sets isInitialized and rewrites the file at once. After
 * that, each setter that really changes a value calls QueueSave, which restarts a 350 ms delay so
 * a burst of edits ends in one write. FlushAsync skips the delay. Every settings write goes
 * through SaveNowAsync, which holds a one-slot semaphore and logs failures instead of throwing.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LorvoVex.Client.Services;

/// <summary>
/// Persists preferences to settings.json under the roaming AppData LorvoVex folder. Before
/// InitializeAsync finishes, setters change values and raise events but never write the file.
/// </summary>
public sealed class AppSettingsService : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Shared by Serialize and Deserialize; WriteIndented only affects the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// One slot, so initialization, debounced and flushed writes to settings.json run one at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim saveSemaphore = new(1, 1);

    /// <summary>
    /// Belongs to the pending debounced save; each QueueSave cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? saveDebounceCancellationTokenSource;
    private bool autoConnectOnLaunch;
    /// <summary>
    /// Set only by InitializeAsync; until then QueueSave returns without scheduling anything.
    /// </summary>
    private bool isInitialized;
    private bool isUserIdSaved;
    private bool allowInsecureHttpForDebug;
    private bool useMockAuthFallback;

    /// <summary>
    /// These defaults match the LocalSettingsFile initializers, so a JSON file missing a field
    /// loads the same value as a fresh install.
    /// </summary>
    private bool minimizeToTray = true;
    private bool runAtWindowsStartup = true;
    private string savedUserId = string.Empty;
    private bool showConnectionTime = true;

    private string apiBaseUrl = "https://vpn-portal.example/api/v1";
    private string registerUrl = "https://vpn-portal.example/bbs/register.php";
    private string myPageUrl = "https://vpn-portal.example/shop/mypage.php";
    private string passwordLostUrl = "https://vpn-portal.example/bbs/password_lost.php";
    /// <summary>
    /// Used both as the setter fallback and as the value ApplySettings always restores, since the
    /// support URL is never read back from the file.
    /// </summary>
    private const string DefaultSupportUrl = "https://vpn-portal.example/bbs/qalist.php";
    private string supportUrl = DefaultSupportUrl;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool RunAtWindowsStartup
    {
        get => runAtWindowsStartup;
        set
        {
            if (SetProperty(ref runAtWindowsStartup, value))
            {
                QueueSave();
            }
        }
    }

    public bool AutoConnectOnLaunch
    {
        get => autoConnectOnLaunch;
        set
        {
            if (SetProperty(ref autoConnectOnLaunch, value))
            {
                QueueSave();
            }
        }
    }

    public bool MinimizeToTray
    {
        get => minimizeToTray;
        set
        {
            if (SetProperty(ref minimizeToTray, value))
            {
                QueueSave();
            }
        }
    }

    public bool ShowConnectionTime
    {
        get => showConnectionTime;
        set
        {
            if (SetProperty(ref showConnectionTime, value))
            {
                QueueSave();
            }
        }
    }

    public bool IsUserIdSaved
    {
        get => isUserIdSaved;
        set
        {
            if (SetProperty(ref isUserIdSaved, value))
            {
                // Clearing goes through the SavedUserId setter, which raises its own event and
                // queues a save; the QueueSave below restarts that delay, so only one write
                // follows.
                if (!value)
                {
                    SavedUserId = string.Empty;
                }

                QueueSave();
            }
        }
    }

    public string SavedUserId
    {
        get => savedUserId;
        set
        {
            if (SetProperty(ref savedUserId, value))
            {
                QueueSave();
            }
        }
    }

    public string ApiBaseUrl
    {
        get => apiBaseUrl;
        set
        {
            // NormalizeUrl runs before the equality check, so null or blank input resets to the
            // default. Input differing only by surrounding spaces compares equal after trimming,
            // and then raises no event.
            if (SetProperty(ref apiBaseUrl, NormalizeUrl(value, "https://vpn-portal.example/api/v1")))
            {
                QueueSave();
            }
        }
    }

    public string RegisterUrl
    {
        get => registerUrl;
        set
        {
            if (SetProperty(ref registerUrl, NormalizeUrl(value, "https://vpn-portal.example/bbs/register.php")))
            {
                QueueSave();
            }
        }
    }

    public string MyPageUrl
    {
        get => myPageUrl;
        set
        {
            if (SetProperty(ref myPageUrl, NormalizeUrl(value, "https://vpn-portal.example/shop/mypage.php")))
            {
                QueueSave();
            }
        }
    }

    public string PasswordLostUrl
    {
        get => passwordLostUrl;
        set
        {
            if (SetProperty(ref passwordLostUrl, NormalizeUrl(value, "https://vpn-portal.example/bbs/password_lost.php")))
            {
                QueueSave();
            }
        }
    }

    public string SupportUrl
    {
        get => supportUrl;
        set
        {
            if (SetProperty(ref supportUrl, NormalizeUrl(value, DefaultSupportUrl)))
            {
                QueueSave();
            }
        }
    }

    public bool AllowInsecureHttpForDebug
    {
        get => allowInsecureHttpForDebug;
        set
        {
            if (SetProperty(ref allowInsecureHttpForDebug, value))
            {
                QueueSave();
            }
        }
    }

    public bool UseMockAuthFallback
    {
        get => useMockAuthFallback;
        set
        {
            if (SetProperty(ref useMockAuthFallback, value))
            {
                QueueSave();
            }
        }
    }

    /// <summary>
    /// Recomputed on every read from the roaming AppData folder; nothing is cached.
    /// </summary>
    public string SettingsFilePath => ResolveSettingsFilePath();

    /// <summary>
    /// Each path ends with isInitialized true and a full rewrite. The file on disk therefore always
    /// holds the normalized values, for example a blank URL replaced by its default.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            Directory.CreateDirectory(ResolveAppDataDirectory());
            if (!File.Exists(SettingsFilePath))
            {
                isInitialized = true;
                await SaveNowAsync().ConfigureAwait(false);
                return;
            }

            string json = await File.ReadAllTextAsync(SettingsFilePath).ConfigureAwait(false);
            // A file containing the JSON literal null deserializes to null and falls back to
            // defaults. Malformed JSON throws and lands in the catch below.
            LocalSettingsFile settings = JsonSerializer.Deserialize<LocalSettingsFile>(json, JsonOptions) ?? new LocalSettingsFile();
            ApplySettings(settings);
            isInitialized = true;
            // Rewriting right after loading stamps AutoConnectPreferenceVersion as 1. Later loads
            // then honor AutoConnectOnLaunch.
            await SaveNowAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppendSettingsLogLine($"[LorvoVex] Settings file recovery after error ({ex.GetType().Name}): {Sanitize(ex.Message)}");
            // Defaults come from the LocalSettingsFile initializers; the unreadable file is
            // overwritten by the save on the next lines.
            ApplySettings(new LocalSettingsFile());
            isInitialized = true;
            await SaveNowAsync().ConfigureAwait(false);
        }
    }

    public Task FlushAsync()
    {
        // Cancelling stops a pending debounced save during its delay or while it waits for the
        // semaphore. This call then writes the current values itself.
        saveDebounceCancellationTokenSource?.Cancel();
        return SaveNowAsync();
    }

    public void Dispose()
    {
        // Changes still inside the 350 ms delay are dropped here; only FlushAsync writes them out.
        saveDebounceCancellationTokenSource?.Cancel();
        saveDebounceCancellationTokenSource?.Dispose();
        saveSemaphore.Dispose();
    }

    /// <summary>
    /// Assigns fields directly instead of using the setters, so loading queues no saves, then
    /// raises every notification once.
    /// </summary>
    private void ApplySettings(LocalSettingsFile settings)
    {
        runAtWindowsStartup = settings.RunAtWindowsStartup;
        // Auto-connect is kept only if the file records version 1 or higher. For example, a file
        // with AutoConnectOnLaunch true but no version field reads version 0 and loads
        // auto-connect as false.
        autoConnectOnLaunch = settings.AutoConnectPreferenceVersion >= 1 && settings.AutoConnectOnLaunch;
        minimizeToTray = settings.MinimizeToTray;
        showConnectionTime = settings.ShowConnectionTime;
        isUserIdSaved = settings.IsUserIdSaved;
        // The stored ID is used only when IsUserIdSaved is true; a null ID becomes empty.
        savedUserId = settings.IsUserIdSaved ? settings.SavedUserId ?? string.Empty : string.Empty;
        apiBaseUrl = NormalizeUrl(settings.ApiBaseUrl, "https://vpn-portal.example/api/v1");
        registerUrl = NormalizeUrl(settings.RegisterUrl, "https://vpn-portal.example/bbs/register.php");
        myPageUrl = NormalizeUrl(settings.MyPageUrl, "https://vpn-portal.example/shop/mypage.php");
        passwordLostUrl = NormalizeUrl(settings.PasswordLostUrl, "https://vpn-portal.example/bbs/password_lost.php");
        // The support URL and both debug flags are not taken from the file; every load resets them
        // to the default and false.
        supportUrl = DefaultSupportUrl;
        allowInsecureHttpForDebug = false;
        useMockAuthFallback = false;

        OnPropertyChanged(nameof(RunAtWindowsStartup));
        OnPropertyChanged(nameof(AutoConnectOnLaunch));
        OnPropertyChanged(nameof(MinimizeToTray));
        OnPropertyChanged(nameof(ShowConnectionTime));
        OnPropertyChanged(nameof(IsUserIdSaved));
        OnPropertyChanged(nameof(SavedUserId));
        OnPropertyChanged(nameof(ApiBaseUrl));
        OnPropertyChanged(nameof(RegisterUrl));
        OnPropertyChanged(nameof(MyPageUrl));
        OnPropertyChanged(nameof(PasswordLostUrl));
        OnPropertyChanged(nameof(SupportUrl));
        OnPropertyChanged(nameof(AllowInsecureHttpForDebug));
        OnPropertyChanged(nameof(UseMockAuthFallback));
    }

    /// <summary>
    /// Debounce example: three changes 100 ms apart start three tasks. The first two are cancelled
    /// during their delay, and only the last writes, 350 ms after the third change.
    /// </summary>
    private void QueueSave()
    {
        if (!isInitialized)
        {
            return;
        }

        saveDebounceCancellationTokenSource?.Cancel();
        saveDebounceCancellationTokenSource?.Dispose();
        saveDebounceCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = saveDebounceCancellationTokenSource.Token;

        // Runs without being awaited. Task.Run gets CancellationToken.None so the lambda always
        // starts and handles cancellation itself, swallowing OperationCanceledException.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(350), cancellationToken).ConfigureAwait(false);
                await SaveNowAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// The snapshot is built from the current properties after taking the semaphore, so a write
    /// reflects values at the moment it gets the slot. Cancellation is rethrown for QueueSave to
    /// swallow. Other errors are only logged, so InitializeAsync and FlushAsync complete even when
    /// the write fails.
    /// </summary>
    private async Task SaveNowAsync(CancellationToken cancellationToken = default)
    {
        await saveSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(ResolveAppDataDirectory());

            // The ID is written only when saving it is enabled. Both debug flags are always
            // written as false, whatever their in-memory values.
            var settings = new LocalSettingsFile
            {
                RunAtWindowsStartup = RunAtWindowsStartup,
                AutoConnectOnLaunch = AutoConnectOnLaunch,
                AutoConnectPreferenceVersion = 1,
                MinimizeToTray = MinimizeToTray,
                ShowConnectionTime = ShowConnectionTime,
                IsUserIdSaved = IsUserIdSaved,
                SavedUserId = IsUserIdSaved ? SavedUserId : string.Empty,
                ApiBaseUrl = ApiBaseUrl,
                RegisterUrl = RegisterUrl,
                MyPageUrl = MyPageUrl,
                PasswordLostUrl = PasswordLostUrl,
                SupportUrl = SupportUrl,
                AllowInsecureHttpForDebug = false,
                UseMockAuthFallback = false
            };

            string json = JsonSerializer.Serialize(settings, JsonOptions);
            await File.WriteAllTextAsync(SettingsFilePath, json, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppendSettingsLogLine($"[LorvoVex] Settings save failed ({ex.GetType().Name}): {Sanitize(ex.Message)}");
        }
        finally
        {
            saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Compares with the default equality comparer, ordinal by value for strings. Setters therefore
    /// notify and queue a save only on a real change.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static string ResolveSettingsFilePath() => Path.Combine(ResolveAppDataDirectory(), "settings.json");

    private static string ResolveAppDataDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoVex");

    private static string ResolveLogFilePath() => Path.Combine(ResolveAppDataDirectory(), "Logs", "app.log");

    /// <summary>
    /// Any failure while logging is swallowed, so reporting an error from InitializeAsync or
    /// SaveNowAsync can never throw in turn.
    /// </summary>
    private static void AppendSettingsLogLine(string line)
    {
        try
        {
            string path = ResolveLogFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces only the platform's Environment.NewLine sequence, keeping each message on one log
    /// line; a lone CR or LF that differs from it stays.
    /// </summary>
    private static string Sanitize(string value) =>
        value.Replace(Environment.NewLine, " ", StringComparison.Ordinal);

    /// <summary>
    /// No URL validation is done: any non-blank text is trimmed and accepted, while null, empty or
    /// whitespace-only input returns the fallback.
    /// </summary>
    private static string NormalizeUrl(string? value, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return fallback;
    }

    /// <summary>
    /// Defines the JSON shape. Property names are written as declared and matched case-sensitively
    /// on read, and members absent from the file keep these initializers.
    /// </summary>
    private sealed class LocalSettingsFile
    {
        public bool RunAtWindowsStartup { get; set; } = true;
        public bool AutoConnectOnLaunch { get; set; }
        public int AutoConnectPreferenceVersion { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowConnectionTime { get; set; } = true;
        public bool IsUserIdSaved { get; set; }
        public string SavedUserId { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = "https://vpn-portal.example/api/v1";
        public string RegisterUrl { get; set; } = "https://vpn-portal.example/bbs/register.php";
        public string MyPageUrl { get; set; } = "https://vpn-portal.example/shop/mypage.php";
        public string PasswordLostUrl { get; set; } = "https://vpn-portal.example/bbs/password_lost.php";
        public string SupportUrl { get; set; } = DefaultSupportUrl;
        public bool AllowInsecureHttpForDebug { get; set; }
        public bool UseMockAuthFallback { get; set; }
    }
}
