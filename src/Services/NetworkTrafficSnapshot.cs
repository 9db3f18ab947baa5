namespace LorvoVex.Client.Services;

/// <summary>
/// Byte counters at one moment; the dashboard shows them as they are.
/// </summary>
public readonly record struct NetworkTrafficSnapshot(long BytesReceived, long BytesSent);
