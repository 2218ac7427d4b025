/*
 * Groups an update's manifest, signed grant, file, release notes and download address.
 */
using PriveLio.Contracts.Releases;

namespace PriveLio.Application.Licensing;

/// <summary>
/// As a positional record, equality compares all five values.
/// </summary>
internal sealed record VerifiedUpdate(
    UpdateManifest Manifest,
    SignedGrant Signed,
    UpdateFile File,
    PriveLio.Contracts.V1.ReleaseNotesDto Notes,
    Uri DownloadUrl);
