using PriveLio.Contracts.V1;

namespace PriveLio.Application.Sync;

/// <summary>
/// Talks to PriveLio Cloud. Knows nothing of the store's database or file system — the desktop
/// implementation lives in Infrastructure. Errors: HTTP 202/409 and typed refusals come back as
/// results, not exceptions; <see cref="CloudUnreachableException"/> means the network or the
/// cloud itself failed and a later attempt may work.
/// </summary>
public interface ICloudClient
{
    /// <param name="cloud">The URL the store already has, or a fresher one a sign-in just
    /// learned. Never null.</param>
    Task<CloudPairResponse> PairAsync(Uri cloud, CloudPairRequest request, CancellationToken ct);
    Task<SyncPushResponse> PushAsync(Uri cloud, string deviceToken, SyncPushRequest request, CancellationToken ct);
    /// <param name="after">Sequence already saved; the page starts right after it.</param>
    /// <param name="limit">Page size to ask for; zero means whatever the cloud likes best.</param>
    Task<SyncPullResponse> PullAsync(Uri cloud, string deviceToken, long after, int limit, CancellationToken ct)
        => Task.FromResult(new SyncPullResponse(Array.Empty<CloudChangeDto>(), after, Array.Empty<PeerBranchDto>()));
    Task<CloudPairingInfo> PairingInfoAsync(Uri cloud, string pairingCode, CancellationToken ct)
        => throw new CloudUnreachableException("This connection cannot look up pairing codes.");

    Task<SyncResultsResponse> ReportAsync(Uri cloud, string deviceToken, SyncResultsRequest request, CancellationToken ct)
        => Task.FromResult(new SyncResultsResponse(request.Results.Count));
    Task<CloudAnnouncementsResponse> AnnouncementsAsync(Uri cloud, string deviceToken, CancellationToken ct)
        => Task.FromResult(new CloudAnnouncementsResponse(Array.Empty<CloudAnnouncementDto>()));

    /// <summary>Sends crash-free sessions and the store's recent recorded crashes.</summary>
    Task<CloudCrashReportsResponse> CrashReportsAsync(Uri cloud, string deviceToken, CloudCrashReportsRequest request, CancellationToken ct)
        => throw new CloudUnreachableException("This connection cannot send crash reports.");

    /// <summary>Removes the pairing at the cloud. Fails normally when it cannot be reached.</summary>
    Task UnpairAsync(Uri cloud, string deviceToken, CancellationToken ct)
        => throw new CloudUnreachableException("This connection cannot tell PriveLio Cloud about unpairing.");

    Task<GatewayEventsResponse> GatewayEventsAsync(Uri cloud, string deviceToken, long after, int limit, CancellationToken ct)
        => Task.FromResult(new GatewayEventsResponse(Array.Empty<GatewayEventDto>(), after));
    Task<GatewayEventResultsResponse> GatewayEventResultsAsync(Uri cloud, string deviceToken, GatewayEventResultsRequest request, CancellationToken ct)
        => Task.FromResult(new GatewayEventResultsResponse(request.Results.Count));

    /// <summary>Asks the cloud to take this store's records again. Old clouds refuse:
    /// "not supported".</summary>
    Task<CloudResendResponse> ResendAsync(Uri cloud, string deviceToken, CloudResendRequest request, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud cannot take the store again (it is an older version).");
    Task<CloudResendStatusResponse> ResendStatusAsync(Uri cloud, string deviceToken, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud cannot take the store again (it is an older version).");

    /// <summary>Asks the cloud to keep a copy of this store's backup. Old clouds refuse:
    /// "not supported".</summary>
    Task<CloudBackupSessionDto> CreateBackupUploadAsync(
        Uri cloud, string deviceToken, CloudBackupCreateRequest request, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");
    Task<CloudBackupSessionDto> BackupUploadAsync(Uri cloud, string deviceToken, Guid id, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");
    Task<CloudBackupSessionDto> UploadBackupChunkAsync(
        Uri cloud, string deviceToken, Guid id, long offset, ReadOnlyMemory<byte> chunk, string sha256, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");
    Task<CloudBackupCopyInfo> CompleteBackupUploadAsync(Uri cloud, string deviceToken, Guid id, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");
    Task<CloudBackupListResponse> ListBackupCopiesAsync(Uri cloud, string deviceToken, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");
    Task DownloadBackupCopyAsync(Uri cloud, string deviceToken, Guid id, Stream target, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported", "This PriveLio Cloud does not keep backup copies (it is an older version).");

    /// <summary>A page of the branch's saved records. Old clouds refuse: "not supported".</summary>
    Task<CloudHistoryResponse> HistoryAsync(
        Uri cloud, string deviceToken, long after, int limit, int epoch, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported",
            "This PriveLio Cloud cannot send a branch's records back (it is an older version).");

    /// <summary>The branch's recorded document numbers. Old clouds refuse: "not supported".</summary>
    Task<CloudNumbersResponse> NumbersAsync(Uri cloud, string deviceToken, CancellationToken ct)
        => throw new CloudRefusedException(404, "cloud.not_supported",
            "This PriveLio Cloud cannot give the branch's document numbers (it is an older version).");
    }

/// <summary>A problem the cloud reported about a request that reached it (rate limit,
/// rejection, expired pairing code, …). Carries the HTTP status so callers know how to react.</summary>
public sealed class CloudRefusedException : PriveLio.Domain.Common.DomainException
{
    public CloudRefusedException(int status, string code, string message) : base(code, message) { Status = status; }

    public int Status { get; }
}

/// <summary>The cloud could not be reached at all (connection failed, timed out). The request
/// did not get through; trying again later may work. Not a <see cref="PriveLio.Domain.Common.DomainException"/>.</summary>
public sealed class CloudUnreachableException : Exception
{
    public CloudUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}
