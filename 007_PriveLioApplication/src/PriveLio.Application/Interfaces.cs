using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;

namespace PriveLio.Application;

/// <summary>
/// Read models over the ledger.
/// </summary>
public interface ILedgerQueries
{
    /// <summary>
    /// One party's open balance on one account.
    /// </summary>
    Task<decimal> PartyBalanceAsync(string accountCode, Guid partyId, CancellationToken ct);

    /// <summary>
    /// Every party's open balance on one account, keyed by party.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, decimal>> PartyBalancesAsync(string accountCode, CancellationToken ct);

    /// <summary>
    /// Each account's debit and credit totals as of <paramref name="asOf"/>.
    /// </summary>
    Task<IReadOnlyList<(string Code, decimal Debit, decimal Credit)>> AccountTotalsAsync(
        Guid tenantId, DateOnly asOf, CancellationToken ct);

    /// <summary>
    /// One account's ledger total and balance, optionally bounded by
    /// <paramref name="from"/>/<paramref name="to"/> and <paramref name="take"/>.
    /// </summary>
    Task<(decimal Debit, decimal Credit)> LedgerSumAsync(Guid tenantId, string accountCode,
        DateOnly? from, DateOnly? to, int? take, CancellationToken ct);

    /// <summary>
    /// The cash balance per counter as of <paramref name="asOf"/>.
    /// </summary>
    Task<IReadOnlyList<(Guid? CounterId, decimal Balance)>> CashByCounterAsync(Guid tenantId,
        DateOnly asOf, CancellationToken ct);
}

/// <summary>
/// The product search seam.
/// </summary>
public interface IProductSearch
{
    /// <summary>
    /// Index the product for search.
    /// </summary>
    Task IndexAsync(Product product, string brandName, CancellationToken ct);

    /// <summary>
    /// Ranked product ids matching the query, at most <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<Guid>> SearchAsync(Guid tenantId, string query, int limit,
        CancellationToken ct);
}
