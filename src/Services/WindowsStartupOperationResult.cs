/*
 * Reports whether a startup change succeeded, its resulting enabled flag, any error message and
 * state.
 */
namespace LorvoVex.Client.Services;

public sealed record WindowsStartupOperationResult(
    bool Success,
    bool IsEnabled,
    string? ErrorMessage,
    WindowsStartupState State);
