using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Licensing;

// Checking for updates, downloading the installer, and reporting back, all of it talking to the cloud.

public interface IUpdateClient
{
    Task<UpdateCheckResponse> CheckAsync(Uri cloud, string version, string channel, string device, CancellationToken ct);

    // `path` is a STAGING path — the caller writes there and verifies against the manifest before committing.
    Task DownloadAsync(Uri url, string path, IProgress<long>? progress, CancellationToken ct);

    Task ReportAsync(Uri cloud, UpdateReportRequest report, CancellationToken ct);

    // `careUntil` is the store's support window; an implementation that does not take it checks without it.
    Task<UpdateCheckResponse> CheckAsync(Uri cloud, string version, string channel, string device,
        DateOnly? careUntil, CancellationToken ct)
        => CheckAsync(cloud, version, channel, device, ct);
}

public sealed record UpdateOffer(
    string Version,
    string Channel,
    string Title,
    ReleaseNotesDto Notes,
    bool Mandatory,
    bool Critical,
    DateTime? PublishedAt,
    SignedGrant Manifest,
    UpdateDownload Download);

public sealed record UpdateDownload(string Kind, string Filename, long Size, string Sha256, string Url, DateTime? ExpiresAt);

// `Device` is the store server's machine.
public sealed record UpdateReportRequest(string Device, string? FromVersion, string? ToVersion, string Status, string? Message);
