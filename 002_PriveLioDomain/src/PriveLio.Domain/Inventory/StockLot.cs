using System.Globalization;
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Inventory;

/// <summary>A received lot's live balance per location: quantity in base units.</summary>
public sealed class StockLot
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid LocationId { get; set; }
    public Guid ProductId { get; set; }
    public DateOnly? ExpiryDate { get; set; }      // null = dateless
    public string? BatchNo { get; set; }
    public decimal QtyBase { get; set; }
    public StockState State { get; set; } = StockState.Sellable;
    public DateOnly FirstReceivedOn { get; set; }   // the FEFO tie-break
    public string? FirstSourceType { get; set; }
    public string? FirstSourceNumber { get; set; }
    /// <summary>The comparison key - see <see cref="Lots.Key"/>.</summary>
    public string LotKey { get; set; } = "|";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>A lot is expired once its expiry date has passed.</summary>
    public bool IsExpired(DateOnly today) => ExpiryDate is { } d && d < today;
}

/// <summary>One per-lot movement; MovementId is the ledger row it pairs with.</summary>
public sealed class StockLotMove
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid LotId { get; set; }
    public Guid ProductId { get; set; }
    public Guid LocationId { get; set; }
    public decimal QtyBase { get; set; }    // signed - counts against lot on hand
    public MovementType? Type { get; set; }
    public StockState State { get; set; } = StockState.Sellable;
    public string SourceType { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    public Guid? SourceLineId { get; set; }
    public Guid? MovementId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    /// <summary>The branch's business day this row settled.</summary>
    public DateOnly BusinessDate { get; set; }
}

/// <summary>The (expiry, batch) identity of a lot, with a quantity.</summary>
public sealed record LotSpec(
    DateOnly? ExpiryDate,
    string? BatchNo,
    decimal Qty)
{
    /// <summary>The lot's comparison key.</summary>
    public string Key => Lots.Key(ExpiryDate, BatchNo);
}

/// <summary>A quantity taken from one lot.</summary>
public sealed record LotTake(
    Guid LotId,
    DateOnly? ExpiryDate,
    string? BatchNo,
    decimal Qty)
{
    /// <summary>The take as a lot spec.</summary>
    public LotSpec ToSpec() => new(ExpiryDate, BatchNo, Qty);
}

public static class Lots
{
    /// <summary>The ledger's batch cap.</summary>
    public const int BatchMax = 40;

    /// <summary>The lot key: expiry (yyyy-MM-dd) and cleaned batch joined by '|'; a missing part is left empty.</summary>
    public static string Key(DateOnly? expiry, string? batch) =>
        expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + CleanBatch(batch);

    /// <summary>The batch trimmed and upper-cased; null when blank.</summary>
    public static string? CleanBatch(string? batch) =>
        string.IsNullOrWhiteSpace(batch) ? null : batch.Trim().ToUpperInvariant();

    /// <summary>First Expiring First Served - dateless lots last, ties by receipt date then creation.</summary>
    public static IOrderedEnumerable<StockLot> Fefo(IEnumerable<StockLot> lots) =>
        lots.OrderBy(l => l.ExpiryDate is null ? 1 : 0)   // dateless lots last
            .ThenBy(l => l.ExpiryDate)
            .ThenBy(l => l.FirstReceivedOn)
            .ThenBy(l => l.CreatedAtUtc).ThenBy(l => l.Id);

    /// <summary>The lot in words, e.g. "exp 31-12-2025, batch B1" or "no date".</summary>
    public static string Words(DateOnly? expiry, string? batch)
    {
        var when = expiry is { } d ? $"exp {d:dd-MM-yyyy}" : "no date";
        var clean = CleanBatch(batch);
        return when + (clean is not null ? ", batch " + clean : string.Empty);
    }
}
