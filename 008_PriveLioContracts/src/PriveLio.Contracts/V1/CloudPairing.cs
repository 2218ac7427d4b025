namespace PriveLio.Contracts.V1;

/// <summary>
/// What a till learns about its store when it is paired with the cloud: the business's name, the
/// tenant holding its data, and the branches numbered for it.
/// </summary>
/// <param name="BusinessName">The business's own name.</param>
/// <param name="StoreTenantId">
/// The cloud tenant holding this store's data, or <see langword="null"/> when none is given.
/// </param>
/// <param name="Branches">
/// The branches numbered for this tenant. Empty while none are.
/// </param>
public sealed record CloudPairingInfo(string? BusinessName, Guid? StoreTenantId, IReadOnlyList<CloudBranchName> Branches);

/// <summary>A branch: its code and the name it is known by.</summary>
public sealed record CloudBranchName(string Code, string Name);
