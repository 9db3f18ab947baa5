/*
 * Keeps a per-user Windows Task Scheduler logon task, which starts this process's executable with
 * "--startup", in line with a requested on/off setting, and deletes the older HKCU Run value for
 * the same program. SetEnabledAsync moves the work to the thread pool, where SetEnabledCore
 * removes the registry value, resolves the running executable, then creates, updates or deletes
 * the task. It then reads the task back to verify the result and appends the outcome to app.log
 * under the roaming AppData folder. Each scheduler call opens its own late-bound
 * "Schedule.Service" COM connection and releases every COM object it obtained in a finally block.
 * Failures other than cancellation become an unsuccessful result rather than an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LorvoVex.Client.Services;

/// <summary>
/// Stateless: every member is static or constant apart from the two async entry points, so
/// instances share nothing.
/// </summary>
public sealed class WindowsStartupService
{
    /// <summary>
    /// Registered in the scheduler's root folder; reading, creating and deleting the task all use
    /// this one name.
    /// </summary>
    public const string TaskName = "LorvoVex Client Startup";

    /// <summary>
    /// HKCU Run value that an earlier startup mechanism used; it is only ever deleted here, never
    /// written.
    /// </summary>
    private const string LegacyRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LegacyRegistryValueName = "LorvoVex Client";

    /// <summary>
    /// Named values from the Task Scheduler 2.0 scripting API enumerations, passed as plain ints
    /// through the late-bound COM calls.
    /// </summary>
    private const int TaskActionExec = 0;
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonInteractiveToken = 3;
    private const int TaskRunLevelHighest = 1;
    private const int TaskTriggerLogon = 9;
    private const int TaskInstancesIgnoreNew = 2;
    /// <summary>
    /// HRESULT for a Win32 file-not-found error, which the scheduler raises when the named task
    /// does not exist.
    /// </summary>
    private const int FileNotFoundHResult = unchecked((int)0x80070002);

    /// <summary>
    /// A token that is already cancelled keeps the work from starting; cancellation observed inside
    /// surfaces as a cancelled task rather than a failed result.
    /// </summary>
    public Task<WindowsStartupOperationResult> SetEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => SetEnabledCore(enabled, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Same behaviour as SetEnabledAsync.
    /// </summary>
    public Task<WindowsStartupOperationResult> SynchronizeAsync(
        bool desiredEnabled,
        CancellationToken cancellationToken = default)
    {
        return SetEnabledAsync(desiredEnabled, cancellationToken);
    }

    /// <summary>
    /// The task is re-read after any change, and the call succeeds only if that state matches the
    /// request. When enabling, the task must be enabled, run at highest level, point at this path
    /// and pass "--startup". When disabling, it must be absent.
    /// </summary>
    private static WindowsStartupOperationResult SetEnabledCore(
        bool enabled,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Runs on both branches, so the legacy Run value is removed even when startup is being
            // disabled.
            RemoveLegacyRegistryEntry();

            // Resolved on the disable path too, so a missing process path fails that path as well.
            var executablePath = ResolveExecutablePath();

            if (enabled)
            {
                // A debug or publish build keeps an existing installed task rather than
                // redirecting it to itself. Without such a task, ValidateExecutablePath below
                // rejects the path and the call fails.
                if (IsDevelopmentOrPublishPath(executablePath))
                {
                    var existingTaskState = ReadTaskState(executablePath, cancellationToken);
                    if (IsUsableInstalledTask(existingTaskState))
                    {
                        AppendLogLine(
                            $"Windows startup task preserved while running a development build. Path={existingTaskState.ExecutablePath}");
                        return new WindowsStartupOperationResult(
                            true,
                            true,
                            null,
                            existingTaskState);
                    }
                }

                ValidateExecutablePath(executablePath);
                CreateOrUpdateTask(executablePath, cancellationToken);
            }
            else
            {
                DeleteTask(cancellationToken);
            }

            // Verification uses the current executable path, so a task pointing elsewhere counts
            // as a mismatch when enabling.
            var state = ReadTaskState(executablePath, cancellationToken);
            var matchesDesiredState = enabled
                ? state.IsCurrentConfiguration
                : !state.Exists;

            if (!matchesDesiredState)
            {
                throw new InvalidOperationException(
                    "The Windows startup task state did not match the requested setting.");
            }

            AppendLogLine(
                enabled
                    ? $"Windows startup task enabled. Path={executablePath}"
                    : "Windows startup task disabled.");

            return new WindowsStartupOperationResult(true, state.Enabled, null, state);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers see cancellation instead of a failed result.
            throw;
        }
        catch (Exception ex)
        {
            AppendLogLine(
                $"Windows startup task update failed ({ex.GetType().Name}): {Sanitize(ex.Message)}");

            // Best-effort read for the failure result; it falls back to NotRegistered if the
            // scheduler itself cannot be read.
            var state = TryReadTaskState();
            return new WindowsStartupOperationResult(false, state.Enabled, ex.Message, state);
        }
    }

    /// <summary>
    /// Builds a fresh definition and registers it under TaskName, replacing any existing task's
    /// settings wholesale.
    /// </summary>
    private static void CreateOrUpdateTask(
        string executablePath,
        CancellationToken cancellationToken)
    {
        dynamic? service = null;
        dynamic? rootFolder = null;
        dynamic? definition = null;
        dynamic? trigger = null;
        dynamic? action = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException("Windows Task Scheduler is unavailable.");

            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException("Windows Task Scheduler could not be started.");

            service.Connect();
            rootFolder = service.GetFolder("\\");

            definition = service.NewTask(0);
            definition.RegistrationInfo.Description =
                "Starts LorvoVex Client when the current user signs in.";

            definition.Settings.Enabled = true;
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            // Zero duration means the scheduler imposes no run time limit.
            definition.Settings.ExecutionTimeLimit = "PT0S";
            // If an instance is already running, the scheduler does not start another one.
            definition.Settings.MultipleInstances = TaskInstancesIgnoreNew;

            // The trigger and principal are bound to this same account name, so the task fires
            // only at this user's logon.
            using var identity = WindowsIdentity.GetCurrent();
            var userId = identity.Name;
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new InvalidOperationException("The current Windows user name is unavailable.");
            }

            definition.Principal.UserId = userId;
            // Interactive token: the task runs in the user's own signed-in session without a
            // stored password.
            definition.Principal.LogonType = TaskLogonInteractiveToken;
            definition.Principal.RunLevel = TaskRunLevelHighest;

            trigger = definition.Triggers.Create(TaskTriggerLogon);
            trigger.Enabled = true;
            trigger.UserId = userId;
            // Launch is delayed 10 seconds after logon.
            trigger.Delay = "PT10S";

            action = definition.Actions.Create(TaskActionExec);
            action.Path = executablePath;
            action.Arguments = "--startup";
            action.WorkingDirectory = Path.GetDirectoryName(executablePath)
                ?? AppContext.BaseDirectory;

            cancellationToken.ThrowIfCancellationRequested();

            // The create-or-update flag lets repeated enabling overwrite the existing task instead
            // of failing, and the null password goes with interactive-token logon.
            rootFolder.RegisterTaskDefinition(
                TaskName,
                definition,
                TaskCreateOrUpdate,
                userId,
                null,
                TaskLogonInteractiveToken,
                null);
        }
        finally
        {
            // Children are released before the folder and service that produced them.
            ReleaseComObject(action);
            ReleaseComObject(trigger);
            ReleaseComObject(definition);
            ReleaseComObject(rootFolder);
            ReleaseComObject(service);
        }
    }

    /// <summary>
    /// Idempotent: a task that is already absent counts as success.
    /// </summary>
    private static void DeleteTask(CancellationToken cancellationToken)
    {
        dynamic? service = null;
        dynamic? rootFolder = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException("Windows Task Scheduler is unavailable.");

            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException("Windows Task Scheduler could not be started.");

            service.Connect();
            rootFolder = service.GetFolder("\\");

            try
            {
                rootFolder.DeleteTask(TaskName, 0);
            }
            catch (Exception ex) when (IsTaskNotFound(ex))
            {
                // The requested end state is already true.
            }
        }
        finally
        {
            ReleaseComObject(rootFolder);
            ReleaseComObject(service);
        }
    }

    /// <summary>
    /// Inspects only the first action (COM collections are 1-based). A task with no actions has a
    /// null path and therefore never counts as the current configuration.
    /// </summary>
    private static WindowsStartupState ReadTaskState(
        string expectedExecutablePath,
        CancellationToken cancellationToken)
    {
        dynamic? service = null;
        dynamic? rootFolder = null;
        dynamic? registeredTask = null;
        dynamic? definition = null;
        dynamic? actions = null;
        dynamic? action = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var serviceType = Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException("Windows Task Scheduler is unavailable.");

            service = Activator.CreateInstance(serviceType)
                ?? throw new InvalidOperationException("Windows Task Scheduler could not be started.");

            service.Connect();
            rootFolder = service.GetFolder("\\");

            try
            {
                registeredTask = rootFolder.GetTask(TaskName);
            }
            catch (Exception ex) when (IsTaskNotFound(ex))
            {
                // A missing task is a normal state here, not an error.
                return WindowsStartupState.NotRegistered;
            }

            definition = registeredTask.Definition;
            actions = definition.Actions;

            string? executablePath = null;
            string? arguments = null;

            if ((int)actions.Count > 0)
            {
                action = actions.Item(1);
                executablePath = action.Path as string;
                arguments = action.Arguments as string;
            }

            var enabled = (bool)registeredTask.Enabled;
            var runLevel = (int)definition.Principal.RunLevel;

            var hasHighestPrivileges = runLevel == TaskRunLevelHighest;
            // All four conditions must hold. A task that is enabled with the right path but not
            // set to highest run level still counts as outdated and is rewritten on the next
            // enable.
            var isCurrentConfiguration =
                enabled &&
                hasHighestPrivileges &&
                PathsEqual(executablePath, expectedExecutablePath) &&
                string.Equals(arguments?.Trim(), "--startup", StringComparison.Ordinal);

            return new WindowsStartupState(
                true,
                enabled,
                executablePath,
                arguments,
                hasHighestPrivileges,
                isCurrentConfiguration);
        }
        finally
        {
            ReleaseComObject(action);
            ReleaseComObject(actions);
            ReleaseComObject(definition);
            ReleaseComObject(registeredTask);
            ReleaseComObject(rootFolder);
            ReleaseComObject(service);
        }
    }

    /// <summary>
    /// Used only on the failure path, so any exception, including a missing process path, yields
    /// NotRegistered.
    /// </summary>
    private static WindowsStartupState TryReadTaskState()
    {
        try
        {
            return ReadTaskState(ResolveExecutablePath(), CancellationToken.None);
        }
        catch
        {
            return WindowsStartupState.NotRegistered;
        }
    }

    /// <summary>
    /// A missing Run key or missing value is silently ignored.
    /// </summary>
    private static void RemoveLegacyRegistryEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(LegacyRegistryKeyPath, writable: true);
        if (key is null)
        {
            return;
        }

        key.DeleteValue(LegacyRegistryValueName, throwOnMissingValue: false);
    }

    private static string ResolveExecutablePath()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException(
                "The LorvoVex Client executable path is unavailable.");
        }

        // Normalises to an absolute path so it compares consistently with what the scheduler
        // stores.
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Run only just before registration; it refuses missing files and build-output locations.
    /// </summary>
    private static void ValidateExecutablePath(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException(
                "The LorvoVex Client executable was not found.",
                executablePath);
        }

        if (IsDevelopmentOrPublishPath(executablePath))
        {
            throw new InvalidOperationException(
                "Development and publish output paths cannot be registered for Windows startup.");
        }
    }

    private static bool IsDevelopmentOrPublishPath(string executablePath)
    {
        // Forward slashes are normalised first so the segment checks work either way. For example,
        // C:/src/LorvoVex/bin/Release/net10.0/LorvoVex.exe matches \bin\Release\.
        var normalized = executablePath.Replace('/', '\\');

        return normalized.Contains(
                @"\bin\Debug\",
                StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(
                @"\bin\Release\",
                StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(
                @"\artifacts\publish\",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only an enabled highest-level task whose target file exists, lies outside build
    /// output, and has exactly "--startup" as its trimmed arguments. The task's path is not
    /// required to equal the running executable.
    /// </summary>
    private static bool IsUsableInstalledTask(WindowsStartupState state)
    {
        if (!state.Exists ||
            !state.Enabled ||
            !state.RunsWithHighestPrivileges ||
            string.IsNullOrWhiteSpace(state.ExecutablePath) ||
            !File.Exists(state.ExecutablePath) ||
            IsDevelopmentOrPublishPath(state.ExecutablePath))
        {
            return false;
        }

        return string.Equals(
            state.Arguments?.Trim(),
            "--startup",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Empty left side or a path that fails to normalise gives false. For example,
    /// "\"C:\\App\\LorvoVex.exe\" " and "c:\\app\\lorvovex.exe" become equal after trimming,
    /// removing quotes and comparing without case.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left))
        {
            return false;
        }

        try
        {
            var normalizedLeft = Path.GetFullPath(left.Trim().Trim('"'));
            var normalizedRight = Path.GetFullPath(right!.Trim().Trim('"'));

            return string.Equals(
                normalizedLeft,
                normalizedRight,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the inner exception too, since late-bound COM calls can wrap the COMException in
    /// another exception.
    /// </summary>
    private static bool IsTaskNotFound(Exception exception)
    {
        return exception.HResult == FileNotFoundHResult
            || exception.InnerException?.HResult == FileNotFoundHResult;
    }

    /// <summary>
    /// Final release drops all runtime references at once, so each object must not be used after
    /// this call.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// Appends one timestamped line per call, creating the log folder on demand.
    /// </summary>
    private static void AppendLogLine(string message)
    {
        try
        {
            var logDirectoryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorvoVex",
                "Logs");

            Directory.CreateDirectory(logDirectoryPath);

            var logFilePath = Path.Combine(logDirectoryPath, "app.log");
            var line =
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [LorvoVex] "
                + $"{message}{Environment.NewLine}";

            File.AppendAllText(logFilePath, line);
        }
        catch
        {
            // Logging must not change startup behavior.
        }
    }

    /// <summary>
    /// Turns each Environment.NewLine sequence into a space so an exception message stays on a
    /// single log line.
    /// </summary>
    private static string Sanitize(string value)
    {
        return value.Replace(
            Environment.NewLine,
            " ",
            StringComparison.Ordinal);
    }
}
