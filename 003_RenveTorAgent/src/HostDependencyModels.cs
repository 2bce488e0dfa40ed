/*
 * Records describing host dependencies: a report pairs the account's privilege flags and display
 * adapters with per-dependency items.
 */
namespace RenveTor.Agent;

/// <summary>
/// Install fields such as WingetId or InstallCommand default to null when omitted.
/// </summary>
public sealed record HostDependencyItem(
    string Id,
    string Label,
    string State,
    bool Required,
    bool RequiresAdmin,
    bool SystemInstallable,
    string Reason,
    string? Codec = null,
    string? DownloadUrl = null,
    string? WingetId = null,
    string? WingetSource = null,
    string? InstallCommand = null,
    string? LocalPath = null,
    string? Error = null);

public sealed record HostDependencyReport(
    string DownloadDirectory,
    string AccountName,
    bool IsAdmin,
    bool IsLocalSystem,
    HostDisplayAdapter[] DisplayAdapters,
    HostDependencyItem[] Items);
