namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// What was read from a staged copy of a device's database.
/// </summary>
/// <param name="TenantId">The tenant the store belongs to.</param>
/// <param name="BranchId">The branch the device belongs to.</param>
/// <param name="BusinessName">The business name.</param>
/// <param name="BranchCode">The device's branch code.</param>
/// <param name="AuthorityEpoch">The staged device's authority epoch.</param>
/// <param name="LastMigration">The last applied migration.</param>
/// <param name="UnknownMigrations">Applied migrations this build does not know.</param>
/// <param name="Sales">Every sale row, including voided ones.</param>
/// <param name="Returns">All returns.</param>
/// <param name="Products">Every product.</param>
/// <param name="Customers">Saved customer rows.</param>
/// <param name="LastBillNumber">The number of the most recent bill.</param>
/// <param name="LastBillAtUtc">When that bill was created.</param>
/// <param name="CloudPaired">Whether the device was paired with a cloud.</param>
/// <param name="CloudUrl">The paired cloud's URL.</param>
/// <param name="CloudTenantId">The paired cloud's tenant.</param>
public sealed record StagedStore(
    Guid                  TenantId,
    Guid                  BranchId,
    string                BusinessName,
    string                BranchCode,
    int                   AuthorityEpoch,
    string                LastMigration,
    IReadOnlyList<string> UnknownMigrations,
    int                   Sales,
    int                   Returns,
    int                   Products,
    int                   Customers,
    string                LastBillNumber,
    DateTime?             LastBillAtUtc,
    bool                  CloudPaired,
    string?               CloudUrl,
    Guid?                 CloudTenantId);
