namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// What a restore swapped in, and what it replaced.
/// </summary>
/// <param name="BackupCreatedAtUtc">When the backup was created.</param>
/// <param name="BusinessName">The business name.</param>
/// <param name="BranchCode">The device's branch code.</param>
/// <param name="PreviousEpoch">The authority epoch of the store being replaced.</param>
/// <param name="NewEpoch">The authority epoch of the replacement store.</param>
/// <param name="Sales">The replacement store's sale count.</param>
/// <param name="LastSaleDate">The date of its most recent sale.</param>
/// <param name="ReplacedDatabase">The database that was overwritten.</param>
/// <param name="NumbersAdvancedBy">How far the number allocators were advanced.</param>
/// <param name="FiscalToCheck">The fiscal setting to check after the swap.</param>
public sealed record RestoreResult(
    DateTime?    BackupCreatedAtUtc,
    string       BusinessName,
    string       BranchCode,
    int          PreviousEpoch,
    int          NewEpoch,
    int          Sales,
    DateOnly?    LastSaleDate,
    string       ReplacedDatabase,
    long         NumbersAdvancedBy,
    int          FiscalToCheck = 0);
