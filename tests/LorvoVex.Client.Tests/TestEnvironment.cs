/*
 * Process-wide test plumbing shared by every test class. A module initializer points
 * ApplicationData, the shell log and PATH at per-run locations and installs the update signing key
 * before any test runs. StartAsync gives each test a clean settings folder and shell log. RunAsync
 * wraps a body so the client is always shut down. EditStubData changes the stub server's data
 * until disposal. Environment variables and files are shared, so parallel test execution is turned
 * off for the whole assembly.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LorvoVex.Client.Services;
using LorvoVex.Client.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvoVex.Client.Tests;

/// <summary>
/// Points %AppData% at a temporary folder and the shell at the stand-in before any test runs, and
/// starts each test from a fresh settings folder.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// Found by walking up from the test binaries to the first folder that contains stubs.
    /// </summary>
    public static readonly string RepositoryRoot = FindRepositoryRoot();
    /// <summary>
    /// The process id keeps concurrent test runs from sharing one AppData folder.
    /// </summary>
    public static readonly string AppDataRoot = Path.Combine(Path.GetTempPath(), "lorvovex-tests-" + Environment.ProcessId);
    public static readonly string ShellLog = Path.Combine(AppDataRoot, "shell-opened.log");
    /// <summary>
    /// LORVOVEX_STUB_STATE, when set, overrides the default stubs/.run folder holding the stub data
    /// and key.
    /// </summary>
    public static readonly string StubState = Environment.GetEnvironmentVariable("LORVOVEX_STUB_STATE") ?? Path.Combine(RepositoryRoot, "stubs", ".run");
    /// <summary>
    /// stubs/shell is put ahead of the existing PATH so its shell is found first. Tests that change
    /// PATH restore this value.
    /// </summary>
    public static readonly string ShellPath = Path.Combine(RepositoryRoot, "stubs", "shell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
    public static string SettingsFolder => Path.Combine(AppDataRoot, "LorvoVex");
    public static string SigningKeyBesideProgram => Path.Combine(AppContext.BaseDirectory, ClientUpdateService.SigningKeyFileName);

    [ModuleInitializer]
    internal static void Initialize()
    {
        // .NET reads ApplicationData from XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
        // The shell reads this variable to know where to write the targets it opens.
        Environment.SetEnvironmentVariable("LORVOVEX_SHELL_LOG", ShellLog);
        Environment.SetEnvironmentVariable("PATH", ShellPath);
        Directory.CreateDirectory(AppDataRoot);
        // The key is copied once at start. Tests that replace or delete it call InstallSigningKey
        // again when they finish.
        InstallSigningKey();
    }

    /// <summary>
    /// Copies the stub's public update key beside the program, as the vendor's release ships it.
    /// </summary>
    public static void InstallSigningKey() =>
        File.Copy(Path.Combine(StubState, "update-signing.pub.pem"), SigningKeyBesideProgram, overwrite: true);

    public static async Task<MainViewModel> StartAsync(Action<JsonObject>? settings = null)
    {
        // Each client starts from no settings folder, so it sees no file left by an earlier test.
        if (Directory.Exists(SettingsFolder))
        {
            Directory.Delete(SettingsFolder, recursive: true);
        }

        if (settings is not null)
        {
            // The delegate fills an empty object, so the file holds only the keys a test sets.
            var file = new JsonObject();
            settings(file);
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(Path.Combine(SettingsFolder, "settings.json"), file.ToJsonString());
        }

        // File.Delete does nothing for a missing file, so this also works on the first run.
        File.Delete(ShellLog);
        var main = new MainViewModel();
        // InitializeAsync must finish before tests read CurrentViewModel or the settings.
        await main.InitializeAsync();
        return main;
    }

    /// <summary>
    /// Runs a test body against a freshly started client and always shuts it down after.
    /// </summary>
    public static async Task RunAsync(Func<MainViewModel, Task> body, Action<JsonObject>? settings = null)
    {
        var main = await StartAsync(settings);
        try
        {
            await body(main);
        }
        finally
        {
            await main.ShutdownAsync();
        }
    }

    public static async Task SignInAsync(MainViewModel main, string userId, string password)
    {
        // Sign-in is only valid while the login page is current. Otherwise the assertion fails the
        // test.
        var login = Assert.IsType<LoginViewModel>(main.CurrentViewModel);
        login.UserId = userId;
        login.Password = password;
        await login.LoginCommand.ExecuteAsync(null);
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that is already true returns at
        // once. Otherwise it is polled every 50 ms, about 200 times with the default 10 s, before
        // the assertion fails.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// A missing log means nothing has been opened since StartAsync deleted it.
    /// </summary>
    public static string[] ShellOpened() => File.Exists(ShellLog) ? File.ReadAllLines(ShellLog) : [];

    /// <summary>
    /// Edits the stub server's data file, which it reads on every request, until disposed.
    /// </summary>
    public static IDisposable EditStubData(Action<JsonObject> edit)
    {
        string path = Path.Combine(StubState, "stub-data.json");
        // The original text is kept so disposal writes back the exact file contents, not a
        // re-serialised copy.
        string original = File.ReadAllText(path);
        var data = JsonNode.Parse(original)!.AsObject();
        edit(data);
        File.WriteAllText(path, data.ToJsonString());
        // Nested edits restore in reverse order. The inner restore writes back its snapshot, which
        // holds the outer edit, and the outer restore then writes back the first original.
        return new Restore(() => File.WriteAllText(path, original));
    }

    public static JsonObject StubUser(JsonObject data, string id) =>
        data["users"]!.AsArray().Single(user => (string?)user!["vpn_id"] == id)!["account"]!.AsObject();

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            // Reaching the root of the drive without finding stubs stops the search with an
            // exception.
            directory = directory.Parent ?? throw new InvalidOperationException("No stubs folder above the test binaries.");
        }

        return directory.FullName;
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
