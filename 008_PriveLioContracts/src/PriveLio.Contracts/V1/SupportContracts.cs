namespace PriveLio.Contracts.V1;

/// <summary>GET /api/health — liveness and compatibility metadata. Unauthenticated.</summary>
public sealed record HealthDto(
    string Status,
    string Version,
    string ApiVersion,
    string MinimumClient,
    DateTime ServerTimeUtc);

/// <summary>GET /api/setup — whether the one-time bootstrap is still allowed.</summary>
public sealed record SetupStatusDto(
    bool IsConfigured,
    string BusinessName,
    string BranchCode,
    IReadOnlyList<StorePresetChoiceDto>? Presets = null);
