namespace PriveLio.Contracts.V1;

/// <summary>
/// One release's notes, grouped into features, improvements and fixes.
/// </summary>
public sealed record ReleaseNotesDto(
    IReadOnlyList<string> Features,
    IReadOnlyList<string> Improvements,
    IReadOnlyList<string> Fixes)
{
    /// <summary>No notes at all.</summary>
    public static readonly ReleaseNotesDto Empty =
        new([], [], []);
}

/// <summary>An available update with its release notes and whether it has
/// already been downloaded.</summary>
public sealed record AvailableUpdateDto(
    string Version,
    string Channel,
    string Title,
    DateTime ReleasedAtUtc,
    bool Mandatory,
    bool Critical,
    string FileName,
    long Size,
    string Sha256,
    ReleaseNotesDto Notes,
    string? NotesUrl,
    bool Downloaded);
