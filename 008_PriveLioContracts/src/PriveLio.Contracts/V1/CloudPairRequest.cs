namespace PriveLio.Contracts.V1;

/// <summary>Pairing exchange sent by a branch device.</summary>
public sealed record CloudPairRequest(
    string PairingCode,
    Guid StoreTenantId,
    Guid StoreBranchId,
    string BranchCode,
    string BranchName,
    Guid DeviceId,
    string DeviceName,
    int AuthorityEpoch);
