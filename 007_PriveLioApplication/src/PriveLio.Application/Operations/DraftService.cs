using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

// A saved-for-later document (a held bill) — see docs/LOCAL_SCOPE.md §16.6 and
// DocumentDraft. A draft is NOT a posted document: nothing here touches a ledger.
//
// The one thing worth guarding is creator-only: a till's draft is the cashier's, and
// a manager's is theirs, so one cashier cannot fetch another's bill (mem:api-
// security-baseline.md). An owner or the branch manager can see and use any of the
// branch's drafts; anyone else only their own.
//
// The content of a row is a complete save: each save replaces it and bumps its
// version. We do NOT reconcile two desktops' saves line by line — if two are saving the
// same bill, the second is refused until it has opened the first and seen what it did,
// because an auto-merged bill could be posted wrong-headed (maintained-coherent-
// system.md).
public sealed class DraftService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Audit _audit;
    private readonly IClock _clock;

    public DraftService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>The permission that saving or posting a draft of this kind needs — the
    /// permission of the document itself.</summary>
    public static string PermissionFor(string kind) => kind switch
    {
        DraftKinds.Purchase => Perm.PurchasePost,
        DraftKinds.StockAdjustment => Perm.StockAdjust,
        DraftKinds.Expense => Perm.ExpensePost,
        _ => throw Invalid("kind", "Choose purchase, stock_adjustment or expense."),
    };

    /// <summary>Whether a user who holds the till's drafts also sees the drafts others in
    /// the branch hold. An owner or the branch manager does; anyone else sees only their
    /// own.</summary>
    public static bool SeesAll(Actor actor)
        => actor.Role is StaffRole.Owner or StaffRole.Manager;

    public async Task<IReadOnlyList<DraftSummaryDto>> ListAsync(Actor actor, string? kind, Guid? supplierId, CancellationToken ct)
    {
        var kinds = !string.IsNullOrWhiteSpace(kind)
            ? [kind.Trim()]
            : DraftKinds.All.Where(k => actor.Can(PermissionFor(k))).ToList();
        if (kinds.Count == 0) actor.Require(Perm.PurchasePost);
        foreach (var k in kinds) actor.Require(PermissionFor(k));

        IQueryable<DocumentDraft> q = _db.DocumentDrafts.AsNoTracking()
            .Where(d => d.TenantId == actor.TenantId && d.BranchId == actor.BranchId
                        && kinds.Contains(d.Kind));
        if (!SeesAll(actor)) q = q.Where(d => d.CreatedBy == actor.StaffId);
        if (supplierId is { } sid) q = q.Where(d => d.PartyId == sid);

        var rows = await q.ToListAsync(ct);
        var result = new List<DraftSummaryDto>();
        foreach (var d in rows.OrderByDescending(d => d.UpdatedAtUtc))
        {
            result.Add(new DraftSummaryDto(
                d.Id, d.Kind, d.Title, d.PartyId, d.LineCount, d.Amount, d.Version,
                d.CreatedByName, d.CreatedAtUtc, d.UpdatedByName, d.UpdatedAtUtc,
                d.CreatedBy == actor.StaffId,
                (await ProblemsAsync(actor.TenantId, d.Kind, Read<Snapshot>(d.SnapshotJson),
                    postingSupplier: null, onlyLines: null, ct: ct)).Count));
        }
        return result;
    }

    public async Task<DraftDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var d = await _db.DocumentDrafts.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Draft", id);
        MayUse(actor, d);
        return await ToDtoAsync(actor, d, ct);
    }

    // Creates the draft with this id, or replaces the one there. The id is the desktop's
    // ("newid"), kept across retries, so a save that timed out before it came back can
    // simply be sent again — the same id, the same content — and is treated as the
    // success it was (provisional-local-data.md §3.2).
    //
    // ExpectedVersion is the version of the row the desktop last saw: 0 means "please save
    // a new draft with this id". The kind cannot change once the draft exists
    // (docs/LOCAL_SCOPE.md §16.6, PRICING_RULEBOOK.md §11).
    public async Task<DraftDto> SaveAsync(Actor actor, Guid id, SaveDraftRequest r, CancellationToken ct)
    {
        var kind = r.Kind?.Trim() ?? string.Empty;
        actor.Require(PermissionFor(kind));
        if (id == Guid.Empty) throw Invalid("id", "The draft needs an ID.");
        var prepared = await PrepareAsync(actor, kind, r, ct);
        var hash = RequestHash.OfText(prepared.ContentJson);

        await _uow.WriteAsync<bool>(async () =>
        {
            var now = _clock.UtcNow;
            var d = await _db.DocumentDrafts.SingleOrDefaultAsync(x => x.Id == id, ct);
            if (d is null)
            {
                if (r.ExpectedVersion != 0)
                    throw new DomainException("draft.gone",
                        "This draft is no longer on the store server: it was posted or "
                        + "deleted meanwhile. Check the list before entering it again.");
                d = new DocumentDraft
                {
                    Id = id, TenantId = actor.TenantId, BranchId = actor.BranchId, Kind = kind,
                    CreatedBy = actor.StaffId, CreatedByName = actor.StaffName,
                    CreatedAtUtc = now, Version = 0,
                };
                _db.DocumentDrafts.Add(d);
            }
            else
            {
                if (d.TenantId != actor.TenantId) throw new NotFoundException("Draft", id);
                MayUse(actor, d);
                if (d.Kind != kind)
                    throw new DomainException("validation.failed",
                        "Please correct the highlighted fields.",
                        new Dictionary<string, object?>
                        {
                            ["kind"] = $"This draft is a {Words(d.Kind)}, not a {Words(kind)}.",
                        });
                // Sending the same content again, from the same user, with the version the
                // row already has: a replay of a save that timed out after the server had
                // done it. Treat it as the success it was.
                if (d.Version == r.ExpectedVersion + 1 && d.ContentHash == hash
                    && d.UpdatedBy == actor.StaffId)
                    return true;
                if (d.Version != r.ExpectedVersion) throw Stale(d);
            }

            d.Title = prepared.Title;
            d.PartyId = prepared.PartyId;
            d.LineCount = prepared.LineCount;
            d.Amount = prepared.Amount;
            d.ContentJson = prepared.ContentJson;
            d.SnapshotJson = JsonSerializer.Serialize(prepared.Snapshot, ApiJson.Options);
            d.ContentHash = hash;
            d.UpdatedBy = actor.StaffId;
            d.UpdatedByName = actor.StaffName;
            d.UpdatedAtUtc = now;
            d.Version++;
            return true;
        }, ct);

        return await GetAsync(actor, id, ct);
    }

    // Deletes a draft. When a version is sent it must match the row's, so a delete of
    // something someone has since edited does not destroy that edit.
    public async Task DeleteAsync(Actor actor, Guid id, int? version, CancellationToken ct)
    {
        await _uow.WriteAsync<bool>(async () =>
        {
            var d = await _db.DocumentDrafts.SingleOrDefaultAsync(
                x => x.Id == id && x.TenantId == actor.TenantId, ct);
            if (d is null) return false; // A retried delete that already landed.
            actor.Require(PermissionFor(d.Kind));
            MayUse(actor, d);
            if (version is { } v && v != d.Version) throw Stale(d);
            _db.DocumentDrafts.Remove(d);
            // Record that a draft disappeared, not its contents.
            _audit.Record(actor, actor.TenantId, "draft.delete", "draft", d.Id,
                new { d.Kind, d.Title, d.LineCount, d.Amount, d.CreatedByName });
            return true;
        }, ct);
    }

    /// <summary>Takes a draft off the server because a posting of it succeeded.
    ///
    /// Called from inside the same unit of work as the posting, so the row goes in the
    /// same transaction as the bill, the stock and the audit row.
    /// </summary>
    public async Task ConsumeAsync(Actor actor, Guid draftId, int? version, string kind,
        Guid? supplierId, IReadOnlyCollection<(Guid ProductId, Guid UnitId)> lines, CancellationToken ct)
    {
        var d = await _db.DocumentDrafts.SingleOrDefaultAsync(x => x.Id == draftId
            && x.TenantId == actor.TenantId, ct);
        if (d is null)
            throw new DomainException("draft.gone",
                "This draft is no longer on the store server: it was posted or deleted meanwhile. "
                + "Check the list before entering it again.");
        if (d.Kind != kind)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["draftId"] = $"That draft is a {Words(d.Kind)}, not a {Words(kind)}." });
        MayUse(actor, d);
        // A post sent WITH a version against a row somebody has re-saved since is a conflict.
        if (version is { } v && v != d.Version) throw Stale(d);

        // Anything that changed underneath the lines being posted refuses the post.
        var problems = await ProblemsAsync(actor.TenantId, d.Kind, Read<Snapshot>(d.SnapshotJson),
            postingSupplier: supplierId, onlyLines: lines.ToHashSet(), ct: ct);
        if (problems.Count > 0)
            throw new DomainException("draft.changed",
                "Some of this draft changed after it was saved. "
                + string.Join(" ", problems.Select(p => p.Message))
                + " Check those lines, save the draft again, then post it.",
                new Dictionary<string, object?> { ["problems"] = problems });

        _db.DocumentDrafts.Remove(d);
    }

    // --- the wire document -> the row ---

    /// <summary>Everything a save validates before it agrees to keep a document: enough
    /// for the list to show it and the snapshot to be read.</summary>
    private sealed record Prepared(string Title, Guid? PartyId, int LineCount, decimal? Amount,
        string ContentJson, Snapshot Snapshot);

    private async Task<Prepared> PrepareAsync(Actor actor, string kind, SaveDraftRequest r, CancellationToken ct)
    {
        switch (kind)
        {
            case DraftKinds.Purchase:
            {
                var c = r.Purchase ?? throw Invalid("purchase", "Send the bill's content.");
                // Active is not required here: a bill may be entered against a supplier
                // marked inactive, and a draft only keeps the work on the server.
                var supplier = await _db.Suppliers.AsNoTracking()
                    .SingleOrDefaultAsync(s => s.Id == c.SupplierId && s.TenantId == actor.TenantId, ct)
                    ?? throw Invalid("supplierId", "Choose the supplier.");
                if (c.Lines is not { Count: > 0 })
                    throw new DomainException("draft.empty", "Add at least one item before saving the draft.");
                Money.NonNegative(c.PaidAmount, "paid amount");
                foreach (var l in c.Lines)
                {
                    NotNegative(l.Qty, "quantity"); NotNegative(l.FreeQty, "free quantity");
                    Money.NonNegative(l.UnitCost, "unit cost"); Money.NonNegative(l.DiscountAmount, "discount");
                }
                // Charges cannot be negative.
                foreach (var ch in c.Charges ?? [])
                    Money.NonNegative(ch.Amount, "charge");
                if (c.PurchaseOrderId is { } orderId
                    && !await _db.PurchaseOrders.AnyAsync(o => o.Id == orderId && o.TenantId == actor.TenantId, ct))
                    throw new NotFoundException("Purchase order", orderId);

                var content = c with
                {
                    SupplierInvoiceNo = Blank(c.SupplierInvoiceNo),
                    Notes = Blank(c.Notes),
                    // A tender is only kept when something was paid.
                    PaidWith = c.PaidAmount > 0 ? c.PaidWith : null,
                };
                var snapshot = new Snapshot(
                    new SupplierSnapshot(supplier.Id, supplier.Name, supplier.IsActive),
                    await LinesAsync(actor.TenantId, c.Lines.Select(l => (l.ProductId, l.UnitId)).ToList(), ct));
                var amount = c.Lines.Sum(l => Math.Max(0,
                    Money.Round(l.Qty * l.UnitCost) - l.DiscountAmount));
                return new Prepared(supplier.Name, supplier.Id, c.Lines.Count, amount,
                    JsonSerializer.Serialize(content, ApiJson.Options), snapshot);
            }

            case DraftKinds.StockAdjustment:
            {
                var c = r.Adjustment ?? throw Invalid("adjustment", "Send the adjustment's content.");
                if (!Enum.IsDefined(c.Kind))
                    throw Invalid("kind", "Choose opening stock, increase, decrease or mark damaged.");
                if (c.Lines is not { Count: > 0 })
                    throw new DomainException("draft.empty", "Add at least one item before saving the draft.");
                foreach (var l in c.Lines)
                {
                    NotNegative(l.Qty, "quantity");
                    if (l.UnitCost is { } cost) Money.NonNegative(cost, "unit cost");
                }
                var snapshot = new Snapshot(null,
                    await LinesAsync(actor.TenantId, c.Lines.Select(l => (l.ProductId, l.UnitId)).ToList(), ct));
                var title = AdjustmentTitle(c.Kind) + (Blank(c.Reason) is { } why ? $": {why}" : string.Empty);
                return new Prepared(title, null, c.Lines.Count, null,
                    JsonSerializer.Serialize(c with { Reason = Blank(c.Reason) }, ApiJson.Options), snapshot);
            }

            case DraftKinds.Expense:
            {
                var c = r.Expense ?? throw Invalid("expense", "Send the expense's content.");
                var category = await ExpenseCategoryService.ForNewExpenseAsync(_db, actor.TenantId, c.Category, ct)
                               ?? throw Invalid("category", "Choose what the expense was for.");
                if (c.Tender is TenderDto.OnAccount or TenderDto.Advance)
                    throw new DomainException("payment.bad_tender", "Choose how it will be paid: cash, bank, card or wallet.");
                if (c.Amount is { } amount) { Money.NonNegative(amount, "amount"); Money.Exact(amount, "amount"); }
                var content = c with { Payee = Blank(c.Payee), Reference = Blank(c.Reference), Notes = Blank(c.Notes) };
                var title = category.Name.Split(" (", StringSplitOptions.None)[0]
                            + (content.Payee is { } payee ? $", {payee}" : string.Empty);
                return new Prepared(title, null, 0, c.Amount,
                    JsonSerializer.Serialize(content, ApiJson.Options), new Snapshot(null, []));
            }

            default:
                throw Invalid("kind", "Choose purchase, stock_adjustment or expense.");
        }
    }

    // The picture of a document's lines at save time, kept so posting one can tell what
    // has changed underneath it.
    private async Task<List<LineSnapshot>> LinesAsync(Guid tenantId,
        IReadOnlyList<(Guid ProductId, Guid UnitId)> lines, CancellationToken ct)
    {
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Include(p => p.Units)
            .Where(p => p.TenantId == tenantId && ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var result = new List<LineSnapshot>();
        var n = 0;
        foreach (var (productId, unitId) in lines)
        {
            n++;
            var product = products.GetValueOrDefault(productId)
                          ?? throw new NotFoundException("Product", productId);
            var unit = product.Units.SingleOrDefault(u => u.Id == unitId)
                       ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{product.DisplayName}'.");
            result.Add(new LineSnapshot(n, product.Id, unit.Id, product.Sku, product.DisplayName,
                unit.Code, unit.Name, unit.FactorToBase, product.BaseUnit.Code,
                product.Status == ProductStatus.Discontinued, unit.IsPurchasable));
        }
        return result;
    }

    /// <summary>What changed underneath a saved draft since it was saved: a removed or
    /// deactivated supplier, missing or discontinued products, removed units, changed
    /// conversions and units no longer bought. When a posting names a different supplier
    /// than the snapshot, the supplier is not checked; onlyLines limits the check to the
    /// lines being posted.</summary>
    private async Task<List<DraftProblemDto>> ProblemsAsync(Guid tenantId, string kind, Snapshot snapshot,
        Guid? postingSupplier, IReadOnlySet<(Guid ProductId, Guid UnitId)>? onlyLines, CancellationToken ct)
    {
        var problems = new List<DraftProblemDto>();
        if (snapshot.Supplier is { } was)
        {
            if (postingSupplier is not { } supplier || supplier == was.Id)
            {
                var now = await _db.Suppliers.AsNoTracking().SingleOrDefaultAsync(
                    s => s.Id == was.Id && s.TenantId == tenantId, ct);
                if (now is null)
                    problems.Add(new("supplier_missing", $"{was.Name} is no longer on the suppliers list."));
                else if (was.IsActive && !now.IsActive)
                    problems.Add(new("supplier_inactive", $"{now.Name} was deactivated after the draft was saved."));
            }
        }

        var lines = snapshot.Lines.Where(l => onlyLines is null || onlyLines.Contains((l.ProductId, l.UnitId))).ToList();
        if (lines.Count == 0) return problems;
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Include(p => p.Units)
            .Where(p => p.TenantId == tenantId && ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        foreach (var l in lines)
        {
            var product = products.GetValueOrDefault(l.ProductId);
            if (product is null)
            {
                problems.Add(new("product_missing",
                    $"'{l.Description}' ({l.Sku}) is no longer in the catalogue.", l.LineNo, l.ProductId));
                continue;
            }
            if (!l.Discontinued && product.Status == ProductStatus.Discontinued)
                problems.Add(new("product_discontinued",
                    $"'{product.DisplayName}' was marked discontinued after the draft was saved.", l.LineNo, l.ProductId));
            var unit = product.Units.SingleOrDefault(u => u.Id == l.UnitId);
            if (unit is null)
            {
                problems.Add(new("unit_missing",
                    $"'{product.DisplayName}': the unit {l.UnitName} was removed after the draft was saved.",
                    l.LineNo, l.ProductId));
                continue;
            }
            if (unit.FactorToBase != l.Factor)
                problems.Add(new("unit_factor_changed",
                    $"'{product.DisplayName}': one {unit.Name} now holds {Qty.Format(unit.FactorToBase)} {l.BaseUnitCode}, not {Qty.Format(l.Factor)} as when the draft was saved; check the quantity.",
                    l.LineNo, l.ProductId));
            if (kind == DraftKinds.Purchase && l.Purchasable && !unit.IsPurchasable)
                problems.Add(new("unit_not_purchasable",
                    $"'{product.DisplayName}' is no longer bought in {unit.Name}.", l.LineNo, l.ProductId));
        }
        return problems;
    }

    // --- the row -> the wire document ---

    private async Task<DraftDto> ToDtoAsync(Actor actor, DocumentDraft d, CancellationToken ct)
    {
        var snapshot = Read<Snapshot>(d.SnapshotJson);
        var problems = await ProblemsAsync(actor.TenantId, d.Kind, snapshot, postingSupplier: null, onlyLines: null, ct: ct);
        return new DraftDto(d.Id, d.Kind, d.Title, d.PartyId, d.LineCount, d.Amount, d.Version,
            d.CreatedByName, d.CreatedAtUtc, d.UpdatedByName, d.UpdatedAtUtc,
            d.CreatedBy == actor.StaffId,
            Purchase: d.Kind == DraftKinds.Purchase ? Read<PurchaseDraftContent>(d.ContentJson) : null,
            Adjustment: d.Kind == DraftKinds.StockAdjustment ? Read<StockAdjustmentDraftContent>(d.ContentJson) : null,
            Expense: d.Kind == DraftKinds.Expense ? Read<ExpenseDraftContent>(d.ContentJson) : null,
            Lines: snapshot.Lines.Select(l => new DraftLineDto(l.LineNo, l.ProductId, l.UnitId,
                l.Sku, l.Description, l.UnitCode, l.UnitName, l.Factor, l.BaseUnitCode)).ToList(),
            Problems: problems);
    }

    private static void MayUse(Actor actor, DocumentDraft d)
    {
        actor.Require(PermissionFor(d.Kind));
        // Outside the user's own drafts, a user who may use the kind at all is told the
        // draft does not exist rather than that it is someone else's, so knowing another
        // cashier's id gets an attacker nothing (mem:security-audit-product.md).
        if (d.BranchId != actor.BranchId || (d.CreatedBy != actor.StaffId && !SeesAll(actor)))
            throw new NotFoundException("Draft", d.Id);
    }

    // The version is the whole protocol; the name and the time are only what the till
    // shows the operator.
    private static ConflictException Stale(DocumentDraft d)
        => new("draft.stale",
            $"{d.UpdatedByName} saved this draft again at {TimeZoneInfo.ConvertTimeFromUtc(d.UpdatedAtUtc, SystemClock.Karachi):HH:mm} after you opened it. Open it again to see their changes.",
            new Dictionary<string, object?> { ["version"] = d.Version, ["updatedBy"] = d.UpdatedByName });

    private static T Read<T>(string json)
        => JsonSerializer.Deserialize<T>(json, ApiJson.Options)
           ?? throw new InvalidOperationException($"A draft's {typeof(T).Name} could not be read.");

    /// <summary>One "validation.failed" shape for a refused field.</summary>
    private static DomainException Invalid(string field, string message)
        => new("validation.failed", "Please correct the highlighted fields.",
            new Dictionary<string, object?> { [field] = message });

    private static void NotNegative(decimal value, string what)
    {
        if (value < 0) throw new DomainException("quantity.negative", $"The {what} cannot be negative.");
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Words(string kind) => kind.Replace('_', ' ');

    /// <summary>The published title of an adjustment kind. The list and the desktop both
    /// show this, so a lost-and-found can be told apart from an opening count at a glance.</summary>
    public static string AdjustmentTitle(AdjustmentKindDto kind) => kind switch
    {
        AdjustmentKindDto.Opening => "Opening stock",
        AdjustmentKindDto.Increase => "Found stock",
        AdjustmentKindDto.Decrease => "Lost or written off",
        _ => "Marked damaged",
    };

    /// <summary>A document's lines as they stood on the server when the draft was saved:
    /// the units can change after that, and the screen reopening a bill must say so.</summary>
    private sealed record Snapshot(SupplierSnapshot? Supplier, IReadOnlyList<LineSnapshot> Lines);

    private sealed record SupplierSnapshot(Guid Id, string Name, bool IsActive);

    private sealed record LineSnapshot(int LineNo, Guid ProductId, Guid UnitId, string Sku,
        string Description, string UnitCode, string UnitName, decimal Factor, string BaseUnitCode,
        bool Discontinued, bool Purchasable);
}
