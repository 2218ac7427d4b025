/*
 * Immutable positional records carry crash report data and send settings, with value-based
 * equality coming from the record keyword.
 */
namespace PriveLio.Contracts.V1;

public sealed record CrashReportDto(
    Guid Id,
    string Reference,
    string App,
    string AppVersion,
    string Pc,
    string Where,
    string ExceptionType,
    string Message,
    string? StackTrace,
    int Count,
    DateTime FirstSeenAtUtc,
    DateTime LastSeenAtUtc,
    string State,
    DateTime? SentAtUtc,
    string Os,
    string Runtime);

/// <summary>
/// Bundles the report list with the sending settings, where LastSentAtUtc and LastError may be
/// null.
/// </summary>
public sealed record CrashReportsDto(
    bool SendEnabled,
    int Version,
    string Sending,
    string Explanation,
    DateTime? LastSentAtUtc,
    string? LastError,
    IReadOnlyList<CrashReportDto> Reports);

/// <summary>
/// Carries only the enable flag and a version number, with no report data.
/// </summary>
public sealed record SaveCrashReportSettingsRequest(bool SendEnabled, int ExpectedVersion);
