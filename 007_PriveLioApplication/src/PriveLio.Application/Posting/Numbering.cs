using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>An own item's number, its SKU and (when the shop issues them) its EAN-13.</summary>
public sealed record SkuNumber(long Number, string Sku, string? OwnEan);

/// <summary>Hands out document numbers from <see cref="NumberSeries"/> rows, one row per branch, counter and
/// document type. Called inside a UnitOfWork write, so the row and the document commit together.</summary>
public sealed class Numbering(IStoreDb db)
{
    private const string SkuSeries = "sku.item";

    /// <summary>Set by the restore finish and the recovery replay, the only writers allowed to number while
    /// a restore is unfinished.</summary>
    public bool AllowWhileRestoreUnfinished { get; set; }

    /// <summary>The size of a restore mark's block for a running number of this many digits.</summary>
    public static long Block(int digits) => (long)Math.Pow(10, Math.Clamp(digits, 4, 8) - 2);

    /// <summary>Where a fresh series (or one restarting in a new period) begins: past the restore mark's block
    /// and, while the carry after a restore holds, past the numbers the cloud already saw.</summary>
    public static long Start(StoreSettings s, string period, int digits, bool carry)
    {
        var start = s.RestoreMark > 0 ? s.RestoreMark * Block(digits) + 1 : 1;
        if (carry && s.NumberCarry > 0 && s.NumberCarryThrough is { } through
            && (BillNumberFormat.PeriodStart(period) is not { } from || from <= through))
            start += s.NumberCarry;
        return start;
    }

    public async Task<string> NextAsync(Guid tenantId, Guid branchId, Guid? counterId, string documentType, string prefix,
        CancellationToken ct)
    {
        var s = await SettingsAsync(true, ct);
        var row = await RowAsync(tenantId, branchId, counterId, documentType, ct)
                  ?? Add(tenantId, branchId, counterId, documentType, prefix, null, string.Empty, Start(s, string.Empty, 6, true));
        return $"{row.Prefix}{row.NextValue++:D6}";
    }

    public Task<string> NextBillAsync(Guid tenantId, Branch branch, Counter counter, string documentType, DateOnly date,
        CancellationToken ct)
        => BillAsync(tenantId, branch, counter, documentType, date, null, true, ct);

    public Task<string> PeekBillAsync(Guid tenantId, Branch branch, Counter counter, string documentType, DateOnly date,
        BillNumberRules rules, CancellationToken ct)
        => BillAsync(tenantId, branch, counter, documentType, date, rules, false, ct);

    public Task<string> NextPurchaseDocumentAsync(Guid tenantId, Branch branch, string documentType, DateOnly date,
        CancellationToken ct)
        => PurchaseAsync(tenantId, branch, documentType, date, null, true, ct);

    public Task<string> PeekPurchaseDocumentAsync(Guid tenantId, Branch branch, string documentType, DateOnly date,
        PurchaseNumberRules rules, CancellationToken ct)
        => PurchaseAsync(tenantId, branch, documentType, date, rules, false, ct);

    /// <summary>The next own item number with its SKU and EAN; <paramref name="advance"/> false only previews it.</summary>
    public async Task<SkuNumber> NextSkuAsync(Guid tenantId, Branch branch, BarcodeRulesDto rules, bool advance,
        CancellationToken ct)
    {
        if (advance) await SettingsAsync(true, ct);
        var row = await RowAsync(tenantId, branch.Id, null, SkuSeries, ct);
        var n = row?.NextValue ?? 1;
        if (advance) (row ?? Add(tenantId, branch.Id, null, SkuSeries, string.Empty, null, string.Empty, 1)).NextValue = n + 1;
        return new SkuNumber(n, BarcodeRulesDto.SkuOf(rules.SkuPrefix, branch.Code, n, rules.SkuDigits),
            rules.OwnBarcode == BarcodeRulesDto.Ean13 ? BarcodeRulesDto.EanOf(rules.OwnBarcodePrefix, n) : null);
    }

    /// <summary>The number the next own item gets.</summary>
    public async Task<long> SkuCountAsync(Guid tenantId, Guid branchId, CancellationToken ct)
        => (await RowAsync(tenantId, branchId, null, SkuSeries, ct))?.NextValue ?? 1;

    public async Task SetSkuCountAsync(Guid tenantId, Branch branch, long next, CancellationToken ct)
        => ((await RowAsync(tenantId, branch.Id, null, SkuSeries, ct))
            ?? Add(tenantId, branch.Id, null, SkuSeries, string.Empty, null, string.Empty, next)).NextValue = next;

    private async Task<string> BillAsync(Guid tenantId, Branch branch, Counter counter, string documentType, DateOnly date,
        BillNumberRules? rules, bool advance, CancellationToken ct)
    {
        var s = await SettingsAsync(advance, ct);
        rules ??= BillNumberRules.Of(s);
        var counterId = rules.Scope == BillNumberFormat.PerCounter ? counter.Id : (Guid?)null;
        return await PatternAsync(s, tenantId, branch, counterId, counter.Code, documentType, rules.PatternFor(documentType),
            rules.Digits, rules.Restart, date, advance, ct);
    }

    private async Task<string> PurchaseAsync(Guid tenantId, Branch branch, string documentType, DateOnly date,
        PurchaseNumberRules? rules, bool advance, CancellationToken ct)
    {
        var s = await SettingsAsync(advance, ct);
        rules ??= PurchaseNumberRules.Of(s);
        return await PatternAsync(s, tenantId, branch, null, string.Empty, documentType, rules.PatternFor(documentType),
            rules.Digits, rules.Restart, date, advance, ct);
    }

    // A series whose pattern or period changed starts again; a preview leaves the row as it is.
    private async Task<string> PatternAsync(StoreSettings s, Guid tenantId, Branch branch, Guid? counterId, string counterCode,
        string documentType, string pattern, int digits, string restart, DateOnly date, bool advance, CancellationToken ct)
    {
        var format = $"{pattern}|{restart}";
        var period = BillNumberFormat.PeriodKey(restart, date);
        var row = await RowAsync(tenantId, branch.Id, counterId, documentType, ct);
        var next = row is not null && row.Format == format && row.Period == period ? row.NextValue : Start(s, period, digits, true);
        if (advance)
        {
            row ??= Add(tenantId, branch.Id, counterId, documentType, string.Empty, format, period, next);
            row.Format = format;
            row.Period = period;
            row.Prefix = BillNumberFormat.Around(pattern, branch.Code, counterCode, date).Before;
            row.NextValue = next + 1;
        }
        return BillNumberFormat.Format(pattern, branch.Code, counterCode, date, next, digits);
    }

    private async Task<StoreSettings> SettingsAsync(bool issuing, CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (issuing && s.RestoreFinishPending && !AllowWhileRestoreUnfinished)
            throw new ConflictException("restore.finish_pending",
                "This store was restored from a backup and the restore is not finished, so nothing that takes a number can be made. "
                + "Finish it first (Settings › Backups › Finish the restore).");
        return s;
    }

    // Rows added in this write are not saved yet, so the tracked ones are looked at first.
    private async Task<NumberSeries?> RowAsync(Guid tenantId, Guid branchId, Guid? counterId, string documentType, CancellationToken ct)
        => db.NumberSeries.Local.FirstOrDefault(n => n.TenantId == tenantId && n.BranchId == branchId
                                                     && n.CounterId == counterId && n.DocumentType == documentType)
           ?? await db.NumberSeries.SingleOrDefaultAsync(n => n.TenantId == tenantId && n.BranchId == branchId
                                                              && n.CounterId == counterId && n.DocumentType == documentType, ct);

    private NumberSeries Add(Guid tenantId, Guid branchId, Guid? counterId, string documentType, string prefix, string? format,
        string period, long next)
    {
        var row = new NumberSeries
        {
            Id = Ids.New(), TenantId = tenantId, BranchId = branchId, CounterId = counterId, DocumentType = documentType,
            Prefix = prefix, Format = format, Period = period, NextValue = next,
        };
        db.NumberSeries.Add(row);
        return row;
    }
}
