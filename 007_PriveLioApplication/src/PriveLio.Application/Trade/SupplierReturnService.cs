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

        var bills = await DeliveriesAsync(actor, supplier.Id, product.Id, null, 20, ct);
        Delivery? last;
        if (receiptId is { } chosen)
        {
            var bill = bills.FirstOrDefault(b => b.ReceiptId == chosen)
                ?? (await DeliveriesAsync(actor, supplier.Id, product.Id, chosen, 1, ct)).FirstOrDefault()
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
            balances.Where(b => b.State == StockState.Returnable).Sum(b => b.QtyBase),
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
        var hash = RequestHash.Of(r);

        var id = await _uow.WriteAsync(async () =>
        {
            if (await Idempotency.TryGetExistingAsync(_db, actor, Idempotency.SupplierReturns, r.IdempotencyKey, ct, out var replay))
                return replay!.EntityId;

            var supplier = await _db.Suppliers
                .SingleOrDefaultAsync(s => s.Id == r.SupplierId && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException(nameof(Supplier), r.SupplierId);
            _guard.AssertSupplier(supplier);
            var today = _clock.BusinessDate(_clock.UtcNow);

            // What this return already takes from each (bill, product), so the same product
            // named twice cannot send back more than the bill delivered.
            var inThisReturn = new Dictionary<(Guid, Guid), decimal>();

            // The idempotency key is claimed before any stock or journal is written.
            await Idempotency.RegisterAsync(_db, actor, Idempotency.SupplierReturns,
                r.IdempotencyKey, hash, ct);

            var resData = new SupplierReturn
            {
                TenantId = actor.TenantId,
                Number = await _num.NextAsync("return", today, ct),
                ClientRequestId = r.IdempotencyKey,
                SupplierId = r.SupplierId,
                PurchaseReceiptId = r.PurchaseReceiptId,
                FromLocationId = r.FromLocationId,
                Reason = r.Reason,
                PostedAtUtc = _clock.UtcNow,
                PostedBy = actor.UserId,
                Notes = r.Notes,
                ApprovalRequestId = r.ApprovalRequestId,
            };
            Delivery? bill = null;
            var stockLines = new List<StockLine>();
            foreach (var rl in r.Lines)
            {
                var product = await _db.Products.Include(p => p.Units)
                    .SingleOrDefaultAsync(p => p.Id == rl.ProductId && p.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException(nameof(Product), rl.ProductId);
                var line = new SupplierReturnLine
                {
                    TenantId = actor.TenantId, SupplierReturnId = resData.Id,
                    ProductId = rl.ProductId, UnitId = rl.UnitId,
                    Qty = rl.Qty, FactorToBase = await Stock.FactorAsync(_db, rl.UnitId, rl.ProductId, ct),
                    PurchaseOrderId = rl.PurchaseOrderId,
                };

                if (r.PurchaseReceiptId is { } receiptId)
                    bill = await FromBillAsync(actor, supplier, product, receiptId,
                        rl.Qty * line.FactorToBase, inThisReturn, "qty", ct);

                // The amount agreed with the supplier, else what the bill paid for this
                // quantity ex VAT.
                var unit = product.Units.SingleOrDefault(u => u.Id == rl.UnitId);
                line.CreditAmount = rl.CreditAmount > 0 ? Money.Round(rl.CreditAmount)
                        : bill is not null && unit is not null ? Money.Round(PricePerUnit(bill, unit) * rl.Qty)
                        : 0m;

                LotSelection? lotSel = null;
                if (rl.Lots is { Count: > 0 })
                    lotSel = new LotSelection(rl.Lots.Select(l => new LotAllocation(l.StockLotId, l.LotNo, l.Expiry, l.Qty)).ToList(), Take: true);
                line.StockLotId = lotSel?.SingleLotId;
                line.UnitCost = lotSel?.CostOrNull;
                lotSel?.ApplyTo(line);

                resData.Lines.Add(line);
                stockLines.Add(new StockLine(rl.ProductId,
                    Math.Round(rl.Qty * line.FactorToBase, 6, MidpointRounding.ToEven),
                    line.StockLotId is null ? null : new StockBatch(line.StockLotId.Value, line.UnitCost, StockMovementType.ReturnOut, false, false)));
            }

            resData.TotalCreditAmount = Money.Round(resData.Lines.Sum(l => l.CreditAmount));
            resData.TotalVatReturn = Money.Round(resData.Lines.Sum(l => l.VatReturn));
            _db.SupplierReturns.Add(resData);
            await _db.SaveChangesAsync(ct);

            await _journal.PostVoucherAsync(actor, JournalPoster.Sources.SupplierReturn, resData.Id,
                "Supplier return " + resData.Number, VoucherKind.Single,
                [
                    new(resData.TotalCreditAmount, resData.TotalVatReturn, true, r.Notes)
                ], ct, bill?.ReceiptId);

            // A gated return is still posted to the books now; only its status waits.
            var status = VoucherStatus.Posted;
            var approval = r.ApprovalRequestId is { } gateId
                ? await _approvals.BindAsync(gateId, actor, ApprovalGateType.SupplierReturn, resData.Id, ct)
                : null;
            if (approval is not null)
                status = approval.ExpectedEffect == ApprovalEffect.Immediate
                    ? VoucherStatus.Approved
                    : VoucherStatus.PendingApproval;
            ct.ThrowIfCancellationRequested();
            await _stock.ApplyAsync(actor, MovementReasons.SupplierReturn, resData.Id, r.FromLocationId, stockLines, null, null, ct);

            if (status != VoucherStatus.Posted) resData.Status = status;

            _outbox.Publish(OutboxMessages.From(resData));
            await _audit.RecordAsync(ct: ct, actor: actor, entityType: "supplier_return", entityId: resData.Id,
                action: "stock.returned", after: new
                {
                    r.SupplierId,
                    r.PurchaseReceiptId,
                    reason = r.Reason.ToString(),
                    totalCredit = resData.TotalCreditAmount
                });

            return resData.Id;
        }, ct);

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
        var hash = RequestHash.Of(new { returnId, r });

        await _uow.WriteAsync(async () =>
        {
            if (await Idempotency.TryGetExistingAsync(_db, actor, Idempotency.SupplierCredits, r.IdempotencyKey, ct, out _))
                return Guid.Empty;

            var res = await _db.SupplierReturns
                    .SingleOrDefaultAsync(x => x.Id == returnId && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException(nameof(SupplierReturn), returnId);
            if (res.Status is VoucherStatus.Voided or VoucherStatus.PendingApproval)
                throw new DomainException("supplier_return.credit_status", $"Cannot credit a return that is {res.Status}.");

            var today = _clock.BusinessDate(_clock.UtcNow);

            // The difference between what the return was valued at and what the supplier
            // credits now; the VAT follows the credited share.
            var owed = Money.Round(res.TotalCreditAmount - r.CreditAmount);
            var vat = res.TotalCreditAmount == 0m
                ? 0m
                : Money.Round(res.TotalVatReturn * r.CreditAmount / res.TotalCreditAmount);

            await Idempotency.RegisterAsync(_db, actor, Idempotency.SupplierCredits,
                r.IdempotencyKey, hash, ct);

            var credit = new SupplierCredit
            {
                TenantId = actor.TenantId,
                Number = await _num.NextAsync("credit", today, ct),
                SupplierReturnId = res.Id,
                SupplierId = res.SupplierId,
                PostedAtUtc = _clock.UtcNow,
                PostedBy = actor.UserId,
                Amount = r.CreditAmount,
                Vat = vat,
                Notes = r.Notes,
                ClientRequestId = r.IdempotencyKey,
                ApprovalRequestId = r.ApprovalRequestId,
            };
            _db.SupplierCredits.Add(credit);

            var status = VoucherStatus.Posted;
            var approval = r.ApprovalRequestId is { } credGateId
                ? await _approvals.BindAsync(credGateId, actor, ApprovalGateType.SupplierCredit, credit.Id, ct)
                : null;
            if (approval is not null)
                status = approval.ExpectedEffect == ApprovalEffect.Immediate
                    ? VoucherStatus.Approved
                    : VoucherStatus.PendingApproval;
            await _db.SaveChangesAsync(ct);

            var entries = new List<JournalPoster.Entry>();
            if (owed > 0)
                entries.Add(new(owed, vat, true, "Supplier credit " + credit.Number));
            else
                entries.Add(new(-owed, vat, false, "Supplier credit " + credit.Number));

            await _journal.PostVoucherAsync(actor, JournalPoster.Sources.SupplierReturn, credit.Id,
                "Supplier credit " + credit.Number, VoucherKind.CreditNote, entries, ct,
                res.PurchaseReceiptId);

            if (status != VoucherStatus.Posted) credit.Status = status;
            _outbox.Publish(OutboxMessages.From(credit));
            await _audit.RecordAsync(ct: ct, actor: actor, entityType: "supplier_credit", entityId: credit.Id,
                action: "supplier_credit.received",
                before: new { remaining = Money.Round(res.TotalCreditAmount) },
                after: new { credited = r.CreditAmount, res.SupplierId, res.Number });

            return credit.Id;
        }, ct);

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
        var hash = RequestHash.Of(new { returnId, r });

        var resId = await _uow.WriteAsync(async () =>
        {
            if (await Idempotency.TryGetExistingAsync(_db, actor, Idempotency.VoidKey(VoidSource),
                    r.IdempotencyKey, ct, out _))
                return returnId;

            var res = await _db.SupplierReturns.Include(x => x.Lines)
                    .SingleOrDefaultAsync(x => x.Id == returnId && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException(nameof(SupplierReturn), returnId);
            if (res.Status != VoucherStatus.Posted)
                throw new DomainException("supplier_return.already_void", "That return is already void.");

            await _approvals.ConsumeInTransactionAsync(r.ApprovalRequestId, actor,
                ApprovalGateType.SupplierReturn, returnId, ct);

            var settled = await _db.SupplierCredits.Where(c => c.SupplierReturnId == returnId && c.Status == VoucherStatus.Posted).ToListAsync(ct);
            if (settled.Count > 0)
                throw new DomainException("returns.voiding_credit_against_this_return",
                    "Void the credit against this return first.");

            await Idempotency.RegisterAsync(_db, actor, Idempotency.VoidKey(VoidSource),
                r.IdempotencyKey, hash, ct);

            await _stock.ApplyAsync(actor, MovementReasons.SupplierReturn, res.Id, res.FromLocationId, res.Lines.Select(l => new StockLine(l.ProductId,
                     Math.Round(l.Qty * l.FactorToBase, 6, MidpointRounding.ToEven),
                     l.StockLotId is null ? null : new StockBatch(l.StockLotId.Value, l.UnitCost, StockMovementType.ReturnIn, false, false))).ToList(),
                null, null, ct);

            await _journal.PostVoucherAsync(actor, VoidSource, res.Id, "Void " + res.Number, VoucherKind.Single,
                [
                    new(res.TotalCreditAmount, res.TotalVatReturn, false, r.Reason)
                ], ct, res.PurchaseReceiptId);

            res.Status = VoucherStatus.Voided;
            res.VoidReason = r.Reason;
            _outbox.Publish(OutboxMessages.From(res));
            await _audit.RecordAsync(ct: ct, actor: actor, entityType: "supplier_return",
                entityId: res.Id, action: "supplier_return.voided", reason: r.Reason,
                after: new { credited = res.TotalCreditAmount, purchaseReceiptId = res.PurchaseReceiptId });
            return res.Id;
        }, ct);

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
    /// One delivery as the return screens show it, with the figures of the lines that carry
    /// the product asked about.
    /// </summary>
    private sealed partial record Delivery(
        Guid ReceiptId, string Number, DateOnly Date, DateTime PostedAtUtc, string InvoiceNo,
        decimal Net, decimal PaidBase, decimal BaseQty,
        IReadOnlyList<Guid> LineIds);

    /// <summary>The supplier's posted or approved bills carrying this product, newest first.</summary>
    private async Task<IReadOnlyList<Delivery>> DeliveriesAsync(
        Actor actor, Guid supplierId, Guid productId, Guid? receiptId, int take, CancellationToken ct)
    {
        var q = _db.PurchaseReceipts.AsNoTracking().Include(r => r.Lines).Where(r => r.TenantId == actor.TenantId &&
                r.SupplierId == supplierId &&
                (r.Status == VoucherStatus.Posted || r.Status == VoucherStatus.Approved) &&
                (receiptId == null || r.Id == receiptId) &&
                _db.PurchaseReceiptLines.Any(l => l.PurchaseReceiptId == r.Id && l.ProductId == productId));
        var rows = await q.OrderByDescending(r => r.PostedAtUtc).Take(take).ToListAsync(ct);

        var res = new List<Delivery>(rows.Count);
        foreach (var b in rows)
        {
            var lines = b.Lines.Where(l => l.ProductId == productId).ToList();
            res.Add(new Delivery(b.Id, b.Number, b.Date, b.PostedAtUtc, b.InvoiceNo,
                lines.Sum(l => l.Net), lines.Sum(l => l.Qty * l.FactorToBase),
                lines.Sum(l => Math.Round(l.Qty * l.FactorToBase, 6, MidpointRounding.ToEven)),
                lines.Select(l => l.Id).ToList()));
        }
        return res;
    }

    /// <summary>The base quantity of this product already returned against each of these bills.</summary>
    private async Task<Dictionary<Guid, decimal>> ReturnedFromAsync(
        IReadOnlyList<Guid> receiptIds, Guid productId, CancellationToken ct)
    {
        if (receiptIds.Count == 0) return [];
        var lines = await _db.SupplierReturnLines
            .Where(l => l.PurchaseReceiptId != null && receiptIds.Contains(l.PurchaseReceiptId.Value)
                        && l.ProductId == productId)
            .ToListAsync(ct);
        return lines
            .GroupBy(l => l.PurchaseReceiptId!.Value)
            .ToDictionary(g => g.Key, g => Money.Round(g.Sum(l => l.Qty * l.FactorToBase)));
    }

    /// <summary>
    /// The bill a return line goes back against, checked to carry the product and to have
    /// enough of it left once earlier returns and this return's other lines are taken off.
    /// </summary>
    private async Task<Delivery> FromBillAsync(
        Actor actor, Supplier supplier, Product product, Guid receiptId, decimal baseQty,
        Dictionary<(Guid, Guid), decimal> inThisReturn, string field, CancellationToken ct)
    {
        var bill = (await DeliveriesAsync(actor, supplier.Id, product.Id, receiptId, 1, ct)).FirstOrDefault()
            ?? throw new DomainException("supplier_return.not_on_receipt",
                $"That bill is not one of {supplier.Name}'s with '{product.DisplayName}' on it.");

        var returned = await ReturnedFromAsync([bill.ReceiptId], product.Id, ct);
        var key = (bill.ReceiptId, product.Id);
        inThisReturn.TryGetValue(key, out var pending);
        var alreadyReturned = returned.GetValueOrDefault(bill.ReceiptId) + pending;
        var remaining = bill.BaseQty - alreadyReturned;
        if (baseQty > remaining)
            throw new DomainException("supplier_return.exceeds_bill",
                $"That bill has {remaining} {product.BaseUnitCode} left to return.",
                new Dictionary<string, object?> { ["field"] = field, ["remaining"] = remaining,
                    ["requested"] = baseQty, ["alreadyReturned"] = alreadyReturned });

        inThisReturn[key] = pending + baseQty;
        return bill;
    }

    /// <summary>
    /// The batches received on one bill that are still wholly on hand at the location.
    /// </summary>
    private async Task<IReadOnlyList<LotSpec>> BillLotsAsync(Delivery bill, Guid locationId, CancellationToken ct)
    {
        var byLine = await Posting.StockLots.TakenByLinesAsync(_db, "purchase", bill.ReceiptId, ct);
        var taken = bill.LineIds.SelectMany(id => byLine.GetValueOrDefault(id) ?? []).Select(l => l.Id).Distinct().ToList();
        if (taken.Count == 0) return [];

        var lots = await _db.StockLots.AsNoTracking().Where(l => taken.Contains(l.Id)).ToListAsync(ct);
        var here = await _db.StockBalances.AsNoTracking()
            .Where(b => b.LocationId == locationId && b.LotId != null && taken.Contains(b.LotId.Value)
                        && (b.State == StockState.Sellable || b.State == StockState.Returnable))
            .GroupBy(b => b.LotId!.Value)
            .Select(g => new { LotId = g.Key, Qty = g.Sum(b => b.QtyBase) })
            .ToDictionaryAsync(x => x.LotId, x => x.Qty, ct);
        return lots.Where(l => here.GetValueOrDefault(l.Id) >= l.ReceivedBase).Select(BatchFacts.SpecOf).ToList();
    }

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
        var supplierIds = returns.Select(x => x.SupplierId).Distinct().ToList();
        var supplierNames = await _db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id)).Select(s => new { s.Id, s.Name }).ToListAsync(ct);
        var productIds = returns.SelectMany(x => x.Lines).Select(l => l.ProductId).Distinct().ToList();
        var names = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.DisplayName }).ToListAsync(ct);
        var receiptIds = returns.Where(x => x.PurchaseReceiptId != null)
            .Select(x => x.PurchaseReceiptId!.Value).Distinct().ToList();
        var receiptNumbers = await _db.PurchaseReceipts.AsNoTracking()
            .Where(r => receiptIds.Contains(r.Id)).Select(r => new { r.Id, r.Number }).ToListAsync(ct);
        var returnIds = returns.Select(x => x.Id).ToList();
        var credits = await _db.SupplierCredits.AsNoTracking()
            .Where(c => returnIds.Contains(c.SupplierReturnId) && c.Status == VoucherStatus.Posted)
            .Select(c => new { c.SupplierReturnId, c.Amount }).ToListAsync(ct);

        return returns.Select(r =>
        {
            var bill = r.PurchaseReceiptId is { } receiptId
                ? receiptNumbers.SingleOrDefault(b => b.Id == receiptId)
                : null;
            var credited = credits.Where(c => c.SupplierReturnId == r.Id).Sum(c => c.Amount);
            return new SupplierReturnDto(r.Id, r.Number, r.PostedAtUtc, r.SupplierId,
                supplierNames.SingleOrDefault(s => s.Id == r.SupplierId)?.Name ?? "—", r.PurchaseReceiptId, bill?.Number,
                r.Reason.ToString().ToLowerInvariant(), r.Status.ToString().ToLowerInvariant(), r.TotalCreditAmount, r.TotalVatReturn,
                credited, r.Notes, r.VoidReason,
                r.Lines.Select(l => new SupplierReturnLineDto(l.Id, l.ProductId,
                    names.SingleOrDefault(p => p.Id == l.ProductId)?.DisplayName ?? "—", l.UnitId,
                    l.Qty, l.Qty * l.FactorToBase, l.CreditAmount, l.VatReturn, l.PurchaseOrderId)).ToList());
        }).ToList();
    }
}
