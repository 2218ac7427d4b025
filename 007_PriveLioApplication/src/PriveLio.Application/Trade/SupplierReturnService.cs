using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Goods sent back to a supplier, and the credit notes the supplier sends for them.
/// </summary>
public sealed partial class SupplierReturnService
{
    /// <summary>Journal source for the entries raised by <see cref="VoidAsync"/>.</summary>
    public const string VoidSource = "supplier_return_void";

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly CommandGuard _guard;
    private readonly Numbering _num;
    private readonly StockLedger _stock;
    private readonly JournalPoster _journal;
    private readonly Outbox _outbox;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly ApprovalService _approvals;

    public SupplierReturnService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
        StockLedger stock, JournalPoster journal, Outbox outbox, Audit audit, IClock clock,
        ApprovalService approvals)
    {
        _db = db; _uow = uow; _guard = guard; _num = numbering;
        _stock = stock; _journal = journal; _outbox = outbox; _audit = audit; _clock = clock;
        _approvals = approvals;
    }

    /// <summary>
    /// The deliveries carrying this product from this supplier that a return could go back
    /// against: the price paid per unit, what has already been returned on each, whether each
    /// is still inside the supplier's return window, and the stock on hand.
    ///
    /// <para>With <paramref name="receiptId"/> the figures are those of that bill; otherwise
    /// of the latest delivery.</para>
    /// </summary>
    public async Task<ReturnCandidateDto> CandidateAsync(
        Actor actor, Guid supplierId, Guid productId, Guid unitId,
        CancellationToken ct, Guid? receiptId = null)
    {
        actor.Require("supplier_return.post");
        var supplier = await _db.Suppliers.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == supplierId && s.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), supplierId);

        var product = await _db.Products.AsNoTracking().Include(p => p.Units)
            .SingleOrDefaultAsync(p => p.Id == productId && p.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), productId);
        var unit = product.Units.SingleOrDefault(u => u.Id == unitId)
            ?? throw new DomainException("uom.unknown",
                $"That unit does not belong to '{product.DisplayName}'.");

        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var today = _clock.BusinessDate(_clock.UtcNow);

        var bills = await ListEligibleDeliveriesAsync(actor, supplier.Id, product.Id, null, 20, ct);
        Delivery? last;
        if (receiptId is { } chosen)
        {
            var bill = bills.FirstOrDefault(b => b.ReceiptId == chosen)
                ?? (await ListEligibleDeliveriesAsync(actor, supplier.Id, product.Id, chosen, 1, ct)).FirstOrDefault()
                ?? throw new DomainException("supplier_return.not_on_receipt",
                    $"That bill is not one of {supplier.Name}'s with '{product.DisplayName}' on it.",
                    new Dictionary<string, object?> { ["receiptId"] = chosen });
            last = bill;
        }
        else
        {
            last = bills.FirstOrDefault();
        }

        var balances = await _db.StockBalances.AsNoTracking()
            .Where(b => b.LocationId == settings.DefaultLocationId && b.ProductId == product.Id)
            .ToListAsync(ct);

        var returned = await ReturnedFromAsync(bills.Select(b => b.ReceiptId).ToList(), product.Id, ct);

        // The batches on each bill, one query per bill.
        var lots = new Dictionary<Guid, IReadOnlyList<LotDto>>();
        foreach (var b in bills)
        {
            var byLine = await Posting.StockLots.TakenByLinesAsync(_db, "purchase", b.ReceiptId, ct);
            var lot = b.LineIds.SelectMany(id => byLine.GetValueOrDefault(id) ?? []).ToList();
            if (lot.Count > 0) lots[b.ReceiptId] = lot;
        }

        return new ReturnCandidateDto(
            product.Id, unit.Id,
            last is null ? null : PricePerUnit(last, unit),
            last?.Date, supplier.ReturnWindowDays, InsideWindow(supplier, last?.Date, today),
            balances.Where(b => b.State == StockState.Sellable).Sum(b => b.QtyBase),
            balances.Where(b => b.State == StockState.Damaged).Sum(b => b.QtyBase),
            bills.Select(b => new ReturnReceiptDto(
                b.ReceiptId, b.Number, b.Date, b.InvoiceNo,
                PricePerUnit(b, unit), b.BaseQty, returned.GetValueOrDefault(b.ReceiptId, 0m),
                InsideWindow(supplier, b.Date, today),
                lots.GetValueOrDefault(b.ReceiptId))).ToList());
    }

    /// <summary>
    /// Return goods to a supplier: the stock leaves the location now and the return is
    /// posted to the journal. Idempotency-keyed: a retried request does not post twice.
    /// </summary>
    public async Task<SupplierReturnDto> PostAsync(
        Actor actor, PostSupplierReturnRequest r, CancellationToken ct)
    {
        actor.Require("supplier_return.post");
        var id = await _uow.WriteAsync(() => PostAsync(actor, r, RequestHash.Of(r), ct), ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Record the supplier's credit note against an existing return. Only the difference
    /// between the return's credit value and the amount credited is posted, since the
    /// return itself is already in the journal.
    /// </summary>
    public async Task<SupplierReturnDto> CreditAsync(
        Actor actor, Guid returnId, PostSupplierCreditRequest r, CancellationToken ct)
    {
        actor.Require("supplier_credit.post");
        await _uow.WriteAsync(() => ApplySupplierCreditAsync(actor, returnId, r, ct), ct);
        return await GetAsync(actor, returnId, ct);
    }

    /// <summary>
    /// Unwind a posted supplier return: the stock goes back to the location it left and the
    /// return's journal entry is reversed. A return that still has a posted credit note
    /// against it is refused; the credit is voided first.
    /// </summary>
    public async Task<SupplierReturnDto> VoidAsync(
        Actor actor, Guid returnId, VoidDocumentRequest r, CancellationToken ct)
    {
        actor.Require("supplier_return.void");
        var resId = await _uow.WriteAsync(() => VoidReturnAsync(actor, returnId, r, ct), ct);
        return await GetAsync(actor, resId, ct);
    }

    public async Task<SupplierReturnDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var r = await _db.SupplierReturns.AsNoTracking().Include(x => x.Lines)
                    .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Supplier return", id);
        return (await ToDtosAsync([r], ct)).Single();
    }

    public async Task<IReadOnlyList<SupplierReturnDto>> ListAsync(
        Actor actor, string? status, Guid? supplierId, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var q = _db.SupplierReturns.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.TenantId == actor.TenantId);
        if (supplierId is { } sid) q = q.Where(x => x.SupplierId == sid);
        var rows = await q.OrderByDescending(x => x.PostedAtUtc).Take(300).ToListAsync(ct);
        var dtos = await ToDtosAsync(rows, ct);
        return status == "all" ? dtos : dtos.Where(d => d.Status == "open").ToList();
    }

    // ---------- helpers ----------

    /// <summary>
    /// What the bill paid for one of this unit, ex VAT: the bill's net per base unit times
    /// the unit's factor. Zero when the bill carries no base quantity.
    /// </summary>
    private static decimal PricePerUnit(Delivery bill, ProductUnit unit) =>
        bill.PaidBase > 0
            ? Money.Round(bill.Net / bill.PaidBase * unit.FactorToBase)
            : 0;

    private static bool InsideWindow(Supplier supplier, DateOnly? lastDelivery, DateOnly today) =>
        supplier.ReturnWindowDays is not { } window || lastDelivery is { } d
            && d.AddDays(window) >= today;

    private async Task<IReadOnlyList<SupplierReturnDto>> ToDtosAsync(
        IReadOnlyList<SupplierReturn> returns, CancellationToken ct)
    {
        var ids = returns.Select(x => x.Id).ToList();
        var notes = await _db.SupplierCreditNotes.AsNoTracking().Where(c => ids.Contains(c.ReturnId))
            .OrderBy(c => c.PostedAtUtc).ToListAsync(ct);
        var voids = await _db.JournalEntries.AsNoTracking()
            .Where(e => e.SourceType == VoidSource && ids.Contains(e.SourceId))
            .Select(e => new { e.SourceId, e.Number }).ToListAsync(ct);
        var staffIds = returns.Select(r => r.StaffId).Distinct().ToList();
        var names = await _db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);

        return returns.Select(r =>
        {
            var mine = notes.Where(c => c.ReturnId == r.Id).ToList();
            var credited = mine.Sum(c => c.Amount);
            var writtenOff = mine.Sum(c => c.WrittenOff);
            var voided = r.Status == Domain.Sales.DocumentStatus.Voided;
            var open = voided ? 0m : Math.Max(0m, r.ClaimTotal - credited - writtenOff);
            return new SupplierReturnDto(r.Id, r.Number, r.SupplierId, r.SupplierName, r.BusinessDate, r.PostedAtUtc,
                r.Reason, r.Reference, r.OutsideWindow, r.WindowOverrideReason, r.ClaimTotal, r.CostTotal,
                credited, writtenOff, open, voided ? "voided" : open > 0m ? "open" : "settled",
                names.GetValueOrDefault(r.StaffId) ?? "—",
                r.Lines.OrderBy(l => l.LineNo).Select(l => new SupplierReturnLineDto(l.ProductId, l.Sku, l.Description,
                    l.UnitCode, l.Qty, l.BaseQty, (StockStateDto)l.State, l.UnitPrice, l.ClaimAmount, l.Cost,
                    l.LastReceivedOn, l.FromReceiptId, l.FromReceiptNumber)).ToList(),
                mine.Select(c => new SupplierCreditNoteDto(c.Id, c.Number, c.SupplierReference, c.Amount, c.WrittenOff,
                    c.Notes, c.BusinessDate, c.PostedAtUtc)).ToList(),
                r.ApprovedByName, r.PastShopLimit,
                voided ? new DocumentVoidDto(r.VoidedAtUtc ?? r.PostedAtUtc, r.VoidedByName ?? "—", r.VoidReason ?? string.Empty,
                    0m, voids.FirstOrDefault(v => v.SourceId == r.Id)?.Number) : null);
        }).ToList();
    }
}
