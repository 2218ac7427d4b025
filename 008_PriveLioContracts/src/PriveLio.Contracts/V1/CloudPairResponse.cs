/*
 * Record holding a device token, cloud identifiers and sequence positions.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudPairResponse(
    string DeviceToken,
    Guid CloudTenantId,
    Guid CloudBranchId,
    long LastContiguousSequence,
    long? HighestSequence = null);
