/*
 * Snapshot of a startup registration: presence, enabled flag, command line, privilege level and
 * match with current configuration.
 */
namespace LorvoVex.Client.Services;

public sealed record WindowsStartupState(
    bool Exists,
    bool Enabled,
    string? ExecutablePath,
    string? Arguments,
    bool RunsWithHighestPrivileges,
    bool IsCurrentConfiguration)
{
    /// <summary>
    /// Shared value for no registration: all flags false, command null.
    /// </summary>
    public static WindowsStartupState NotRegistered { get; } = new(
        Exists: false,
        Enabled: false,
        ExecutablePath: null,
        Arguments: null,
        RunsWithHighestPrivileges: false,
        IsCurrentConfiguration: false);
}
