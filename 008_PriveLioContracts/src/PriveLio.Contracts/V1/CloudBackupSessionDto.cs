namespace PriveLio.Contracts.V1;

/// <summary>An in-progress upload session.</summary>
public sealed record CloudBackupSessionDto(
    Guid Id,
    string State,
    long ReceivedBytes,
    int ChunkSize,
    long Bytes,
    long UsedBytes,
    long QuotaBytes);
