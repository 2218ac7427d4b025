/*
 * Fetches entitlement keys and a device token's current signed grant from a cloud address.
 */
using PriveLio.Contracts.Releases;

namespace PriveLio.Application.Licensing;

public interface IEntitlementClient
{
    Task<EntitlementKeysResponse> KeysAsync(Uri cloud, CancellationToken ct);
    Task<SignedGrant> CurrentGrantAsync(Uri cloud, string deviceToken, CancellationToken ct);
}
