/*
 * Posts, previews, voids and reads charges added to a purchase receipt that was already received.
 * PlanAsync is the shared core. It splits the total over the receipt lines, then between stock
 * still on hand and cost of sales, then spreads the stock part over balance rows. PostAsync turns
 * that plan into items, lines, stock revaluations and one journal entry, all inside a unit of work
 * keyed by the command id. VoidAsync reverses the stock movements and the journal entry; it
 * refuses a charge from another business date or one whose revalued stock has since gone out.
 * GetAsync and ForReceiptAsync both read through ToDtosAsync, which attaches the post and void
 * journal numbers.
 */
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using Microsoft.EntityFrameworkCore;
using DocumentStatus = PriveLio.Domain.Sales.DocumentStatus;
using SaleTender = PriveLio.Domain.Sales.Tender;

namespace PriveLio.Application.Trade;

/// <summary>
/// Adding a charge to a bill the supplier sent after the delivery was received.
///
/// A delivery cannot be changed once it is posted, and a later bill is normal: freight is
/// not always known at the shop, a tanker's tax arrives with its invoice, a handling fee is
/// added when the bill is checked. These are charges that say "this is the cost of what we
/// already took in".
///
/// The sum is split between what is still on the shelf and what has left it: what is still
/// on the shelf is valued at the new, higher cost and what is already sold is written into
/// cost of goods sold.
/// </summary>
/// <remarks>
/// A change of money, so it posts its journal through <see cref="JournalPoster"/>.
///
/// Split and debited account:
/// <code>
///   Dr 1200 Stock on hand                                   to stock
///   Dr 5050 Cost of goods sold                 (share - to stock)
///   Cr 2000 Accounts payable                   on the supplier's bill
///   Cr money account of each charge paid now                paid now
/// </code>
/// Voiding reverses both the stock and the journal: the stock is taken out at the value it
/// went in at and the entry is reversed line for line.
/// </remarks>
public sealed class LaterChargeService(IStoreDb db, UnitOfWork uow, CommandGuard guard,
    Numbering numbering, StockLedger stock, JournalPoster journal, Outbox outbox,
    Audit audit, IClock clock, MoneyAccountService moneyAccounts)
{
    /// <summary>The kind of value movement that posted this charge, for the stock ledger.</summary>
    public const string Source = "purchase_later_charge";

    /// <summary>What a void records itself as in the stock ledger, so a report can tell a
    /// charge that was posted from one that was taken back.</summary>
    public const string VoidSource = "purchase_later_charge_void";

    /// <summary>
    /// Key under which the command guard keeps a post's request hash and result, so a retried
    /// CommandId returns the charge already made; the audit record uses it too.
    /// </summary>
    public const string CommandType = "purchase.later_charge";
    /// <summary>
    /// The void has its own key, so the same CommandId value under this type is a separate command
    /// from any post.
    /// </summary>
    public const string VoidCommandType = "purchase.later_charge_void";

    /// <summary>
    /// One receipt line's share of the charge, the part of it that goes into stock, and the
    /// stock rows that part is spread over.
    /// </summary>
    private sealed record Part(PurchaseReceiptLine Line, string BaseUnit, decimal OnHand,
        decimal Share, decimal ToStock, IReadOnlyList<(StockBalance Row, decimal Qty)> Spread);

    /// <summary>What the charge would amount to and where it would go, without taking it.</summary>
    public async Task<LaterChargePreviewDto> PreviewAsync(Actor actor, Guid receiptId,
        PostLaterChargeRequest r, CancellationToken ct)
    {
        // Same permission as posting, since the preview runs the same checks and plan; it never
        // calls the stock ledger or the journal.
        actor.Require("purchase.post");
        var receipt = await ReceiptAsync(actor, receiptId, tracked: false, ct);
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Preview and post resolve the split method through the same call, so both see the same
        // method for the same request.
        var method = PurchaseService.CheckCharges(r.Charges ?? [], r.Method, settings, true);
        var total = (r.Charges ?? []).Sum(c => c.Amount);
        // Example: a total of 45 with 18 placed in stock reports 18 to stock and 27 to cost of
        // goods sold; the second figure is whatever the plan did not put on the shelf.
        var plan = await PlanAsync(receipt, total, method, ct);
        return new LaterChargePreviewDto(total, method,
            plan.Sum(p => p.ToStock), total - plan.Sum(p => p.ToStock),
            plan.Select(Dto).ToList());
    }

    public async Task<LaterChargeDto> PostAsync(Actor actor, Guid receiptId,
        PostLaterChargeRequest r, CancellationToken ct)
    {
        actor.Require("purchase.post");
        // The hash covers the receipt id and the whole request, so the guard can compare a
        // repeated CommandId against the request it first came with.
        var hash = RequestHash.Of(new { receiptId, r });
        var id = await uow.WriteAsync<Guid>(async () =>
        {
            // A repeat of a completed command returns the charge it made instead of posting the
            // same charge twice.
            if (await guard.ExistingResultAsync(r.CommandId, CommandType, hash, ct) is { } existing)
                return existing;

            // Loads the receipt with its lines and rejects a missing or voided one before anything
            // is written.
            var receipt = await ReceiptAsync(actor, receiptId, tracked: false, ct);
            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var method = PurchaseService.CheckCharges(r.Charges ?? [], r.Method, settings, true);
            // A blank reference or note becomes null; longer text fails validation under the
            // field's name.
            var reference = Clean(r.Reference, 60, "reference",
                "Keep the bill number to 60 characters.");
            var notes = Clean(r.Notes, 400, "notes", "Keep the note to 400 characters.");
            // Only the branch's Code is used, as the prefix of the charge number.
            var taxCode = await db.Branches.AsNoTracking()
                .SingleAsync(b => b.Id == actor.BranchId, ct);
            var now = clock.UtcNow;
            var businessDate = clock.BusinessDate(now);

            var charge = new PurchaseLaterCharge
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                ReceiptId = receipt.Id, ReceiptNumber = receipt.Number,
                SupplierId = receipt.SupplierId, SupplierName = receipt.SupplierName,
                BusinessDate = businessDate, PostedAtUtc = now, Method = method,
                Reference = reference, Notes = notes, CommandId = r.CommandId,
                StaffId = actor.StaffId, StaffName = actor.StaffName
            };
            // The number is requested with the tenant, branch, Source and a prefix made of the
            // branch code and LC.
            charge.Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null,
                Source, $"{taxCode.Code}-LC", ct);

            // Shared by every cash item of this charge: the open shift is looked up once, reused,
            // and stored on the charge for a later void.
            Guid? shiftId = null;

            var n = 0;
            // The index i only serves the error path charges[i].moneyAccountId; n numbers the
            // stored items from 1.
            foreach (var (c, i) in r.Charges.Select((c, i) => (c, i)))
            {
                // Items start on account 2000 and a supplier-bill item keeps it; a paid-now item
                // replaces it with its money account's code below.
                var item = new PurchaseLaterChargeItem
                {
                    Id = Ids.New(), ChargeId = charge.Id, LineNo = ++n,
                    Kind = c.Kind.Trim().ToLowerInvariant(),
                    Description = string.IsNullOrWhiteSpace(c.Description)
                        ? null : c.Description.Trim(),
                    Amount = c.Amount, OnSupplierBill = c.OnSupplierBill,
                    AccountCode = "2000"
                };
                // Supplier-bill amounts add up into OnSupplierBill, which becomes the single
                // credit to 2000 with the supplier as party.
                if (c.OnSupplierBill)
                {
                    charge.OnSupplierBill += c.Amount;
                }
                else
                {
                    // A paid-now charge's tender value is cast to the sales Tender enum.
                    var tender = (SaleTender)c.Tender.Value;
                    if (tender == SaleTender.Cash)
                    {
                        // The cash the supplier is paid out of the drawer. A charge paid into the
                        // bank is a bank transfer and needs none of this.
                        var counterId = r.CounterId
                            ?? throw new DomainException("payment.counter_required",
                                "Choose the counter whose drawer paid the cash.");
                        // Needs the counter's open shift, or it throws; a second cash item skips
                        // the query because shiftId is already set.
                        shiftId ??= (await db.Shifts.AsNoTracking()
                            .SingleOrDefaultAsync(s => s.CounterId == counterId
                                && s.Status == ShiftStatus.Open, ct))?.Id
                            ?? throw new DomainException("shift.not_open",
                                "Open a shift on that counter before paying cash from its drawer.");
                        item.ShiftId = shiftId;
                        // PaidCash totals only cash items; VoidAsync uses it to decide whether a
                        // drawer must take cash back.
                        charge.PaidCash += c.Amount;
                    }

                    // Passes the requested account id for this tender; the field path lets an
                    // error point at the right charge row.
                    var account = await moneyAccounts.ChooseAsync(actor.TenantId, tender,
                        c.MoneyAccountId, ct, field: $"charges[{i}].moneyAccountId");
                    item.Tender = tender;
                    item.MoneyAccountId = account.MoneyAccountId;
                    item.MoneyAccountName = account.Name;
                    item.AccountCode = account.AccountCode;
                }

                // Total includes both supplier-bill and paid-now amounts and is the sum PlanAsync
                // splits.
                charge.Total += c.Amount;
                charge.Items.Add(item);
            }
            charge.ShiftId = shiftId;

            // Planned after the items so the split uses the summed Total; the Parts come back in
            // receipt line order.
            var plan = await PlanAsync(receipt, charge.Total, method, ct);
            var moves = 0;
            foreach (var p in plan)
            {
                // ToCostOfSales is the share left after the stock part, e.g. share 30 with 12 to
                // stock leaves 18.
                var line = new PurchaseLaterChargeLine
                {
                    Id = Ids.New(), ChargeId = charge.Id, LineNo = ++moves,
                    ReceiptLineId = p.Line.Id, ProductId = p.Line.ProductId,
                    Description = p.Line.Description, BaseUnitCode = p.BaseUnit,
                    ReceivedBaseQty = p.Line.BaseQty, OnHandBaseQty = p.OnHand,
                    Share = p.Share, ToStock = p.ToStock, ToCostOfSales = p.Share - p.ToStock
                };
                charge.Lines.Add(line);
                // Each spread piece revalues one balance row by its amount, with the charge and
                // line as source; VoidAsync and PayloadAsync find these movements by Source and
                // the charge id.
                foreach (var (row, qty) in p.Spread)
                    await stock.RevalueAsync(actor, row.LocationId, row.ProductId, row.State,
                        p.Line.Description, qty, MovementType.LaterCharge,
                        new MovementSource(Source, charge.Id, line.Id, businessDate),
                        new UnitSnapshot(p.BaseUnit, 0m, 1m), ct);
            }
            // Header totals are summed from the stored lines, so they match the journal amounts
            // below.
            charge.ToStock = charge.Lines.Sum(l => l.ToStock);
            charge.ToCostOfSales = charge.Lines.Sum(l => l.ToCostOfSales);

            // Shelf value up, cost of goods sold for what already left the shelf, against
            // what the supplier is now owed and what was paid.
            var draft = new JournalDraft()
                .Debit("1200", charge.ToStock)
                .Debit("5050", charge.ToCostOfSales)
                .Credit("2000", charge.OnSupplierBill,
                    PartyType.Supplier, charge.SupplierId);
            // Each paid-now item credits its own money account with its tender; only cash items
            // carry their shift.
            foreach (var item in charge.Items.Where(i => !i.OnSupplierBill))
                draft.Credit(item.AccountCode, item.Amount, null, null,
                    item.Tender == SaleTender.Cash ? item.ShiftId : null, item.Tender);

            db.PurchaseLaterCharges.Add(charge);
            // Names each distinct charge kind once for the journal text, e.g. two freight items
            // and one handling item give two labels.
            var moneyParts = string.Join(", ", charge.Items.Select(i =>
                PurchaseCharges.Label(i.Kind).ToLowerInvariant()).Distinct());
            // Uses the charge number as document number and appends the supplier's bill reference
            // only when one was given.
            var entry = await journal.PostAsync(actor, businessDate, Source, charge.Id,
                charge.Number,
                $"Later charge on {receipt.Number} ({receipt.SupplierName}): {moneyParts}"
                + (reference == null ? string.Empty : $", their bill {reference}"),
                draft, ct);

            // The audit summary keeps the paid-now amount, Total minus OnSupplierBill, and the
            // journal entry number.
            audit.Record(actor, actor.TenantId, CommandType, Source, charge.Id,
                null, new { charge.Number, receiptNumber = receipt.Number, charge.Total,
                    charge.OnSupplierBill, paid = charge.Total - charge.OnSupplierBill,
                    charge.Method, charge.ToStock, charge.ToCostOfSales,
                    entry = entry.Number }, null);
            // The payload lists the charge with its stock movements, including ones still pending
            // in the context.
            await outbox.AddAsync(actor, "purchase_later_charge.posted", Source, charge.Id,
                await PayloadAsync(charge, ct), ct, 1);
            // Recording the command inside the same write ties the guard entry to the charge id
            // returned.
            guard.Record(actor, r.CommandId, CommandType, hash, Source, charge.Id);
            return charge.Id;
        }, ct);
        // Read back through GetAsync after the write, so the response also carries the journal
        // entry number.
        return await GetAsync(actor, id, ct);
    }

    public async Task<LaterChargeDto> VoidAsync(Actor actor, Guid chargeId,
        VoidDocumentRequest r, CancellationToken ct)
    {
        actor.Require("purchase.void");
        var hash = RequestHash.Of(new { chargeId, r });
        var id = await uow.WriteAsync<Guid>(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, VoidCommandType, hash, ct)
                is { } existing)
                return existing;

            // A blank reason is refused with a field hint; the trimmed reason becomes the void's
            // journal text and audit note.
            if (string.IsNullOrWhiteSpace(r.Reason))
                throw new DomainException("later_charge.void_reason_required",
                    "Enter the reason for voiding the charge.",
                    new Dictionary<string, object?>
                    {
                        ["reason"] = "Say why (wrong amount, entered twice, wrong purchase…)."
                    });
            var reason = r.Reason.Trim();

            // Loaded with tracking, with items and lines, because its status and void fields are
            // changed below.
            var charge = await db.PurchaseLaterCharges
                .Include(c => c.Items).Include(c => c.Lines)
                .SingleOrDefaultAsync(c => c.Id == chargeId && c.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Later charge", chargeId);
            // A second void is rejected rather than reversing stock and journal twice.
            if (charge.Status == DocumentStatus.Voided)
                throw new DomainException("later_charge.already_voided",
                    $"{charge.Number} is already voided.");

            var now = clock.UtcNow;
            var businessDate = clock.BusinessDate(now);
            // Voids are limited to the charge's own business date; an older charge throws with
            // both dates in the details.
            if (charge.BusinessDate != businessDate)
                throw new DomainException("later_charge.void_too_late",
                    $"Only today's documents can be voided; {charge.Number} is of "
                    + $"{charge.BusinessDate:dd-MM-yyyy}. Record the money coming back "
                    + "as its own entry instead.",
                    new Dictionary<string, object?>
                    {
                        ["businessDate"] = charge.BusinessDate, ["today"] = businessDate
                    });

            // Cash that was paid out comes back into the drawer of an open shift.
            Guid? shiftId = null;
            // Only needed when cash left a drawer. The charge's own shift is used if it is still
            // open, otherwise the open shift on the request's counter in the actor's branch. With
            // neither, the void stops before stock is touched.
            if (charge.PaidCash > 0)
            {
                if (charge.ShiftId is { } own)
                    shiftId = (await db.Shifts.AsNoTracking()
                        .SingleOrDefaultAsync(s => s.Id == own
                            && s.Status == ShiftStatus.Open, ct))?.Id;
                if (shiftId == null && r.CounterId is { } counter)
                    shiftId = (await db.Shifts.AsNoTracking()
                        .SingleOrDefaultAsync(s => s.CounterId == counter
                            && s.BranchId == actor.BranchId
                            && s.Status == ShiftStatus.Open, ct))?.Id;
                if (shiftId == null)
                    throw new DomainException("shift.not_open",
                        $"Rs {Money.Format(charge.PaidCash)} in cash paid for "
                        + $"{charge.Number} comes back into a drawer, but that shift is closed. "
                        + "Open a shift on this counter to take the cash into its drawer.");
            }

            // What left the shelf cannot come back into it, so check before touching stock.
            var movements = await db.InventoryMovements.AsNoTracking()
                .Where(m => m.SourceType == Source && m.SourceId == charge.Id).ToListAsync(ct);
            // Maps each product to the description of its first charge line, for messages and for
            // the reversal text; an unknown product shows as ?.
            var ids = charge.Lines.GroupBy(l => l.ProductId).ToDictionary(
                g => g.Key, g => g.First().Description);
            var gone = new List<string>();
            // A movement blocks the void when anything went out of the same location, product and
            // state since posting, when the row holds no quantity, or when the row's value is
            // below what the charge added. Example: a row raised by 18 that is now worth 15 blocks
            // it.
            foreach (var m in movements)
            {
                var row = await stock.BalanceAsync(actor.TenantId, m.LocationId,
                    m.ProductId, m.State, ct);
                if (await db.InventoryMovements.AsNoTracking().AnyAsync(x => x.LocationId == m.LocationId
                        && x.ProductId == m.ProductId && x.State == m.State
                        && x.QtyBase < 0 && x.OccurredAtUtc >= charge.PostedAtUtc, ct)
                    || row.QtyBase <= 0 || row.Value < m.Value)
                    gone.Add($"'{ids.GetValueOrDefault(m.ProductId, "?")}'");
            }
            // Every movement is checked before any stock is reversed, and each blocked product is
            // listed once.
            if (gone.Count > 0)
                throw new DomainException("later_charge.void_stock_moved",
                    $"{charge.Number} cannot be voided: stock of " + string.Join(", ", gone.Distinct())
                    + " went out after it was posted, at a cost that included the charge.",
                    new Dictionary<string, object?> { ["items"] = gone.Distinct().ToList() });

            // Take each value back out of the shelf it is still on, at the value it went in at.
            foreach (var m in movements.OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
            {
                // Each movement is reversed by its negative value at its own row, source line and
                // unit, so a row raised by 18 is lowered by 18; VoidSource marks it as a reversal.
                await stock.RevalueAsync(actor, m.LocationId, m.ProductId, m.State,
                    ids.GetValueOrDefault(m.ProductId, "?"), -m.Value,
                    MovementType.LaterChargeVoid,
                    new MovementSource(VoidSource, charge.Id, m.SourceLineId, businessDate),
                    new UnitSnapshot(m.UnitCode, 0m, m.Factor), ct);
            }

            // Finds the charge's original entry; the ReversalOfId filter keeps a reversal entry
            // from matching.
            var posted = await db.JournalEntries.AsNoTracking().Include(e => e.Lines)
                .SingleOrDefaultAsync(e => e.SourceType == Source && e.SourceId == charge.Id
                    && e.ReversalOfId == null, ct)
                ?? throw new DomainException("later_charge.void_no_entry",
                    $"The journal entry of {charge.Number} is missing, so it cannot be reversed.");
            var draft = new JournalDraft();
            foreach (var l in posted.Lines.OrderBy(l => l.LineNo))
            {
                // Lines on account 1000 that carried a shift move to the shift resolved above, so
                // the cash returns to an open drawer; other lines keep their own shift.
                var cash = l.AccountCode == "1000" && l.ShiftId != null
                    ? shiftId : l.ShiftId;
                // Swaps each line's sides, so a credit of 20 becomes a debit of 20 and a debit of
                // 18 a credit of 18; party, shift and tender are kept.
                draft.Debit(l.AccountCode, l.Credit, l.PartyType, l.PartyId, cash, l.Tender)
                    .Credit(l.AccountCode, l.Debit, l.PartyType, l.PartyId, cash, l.Tender);
            }
            // The void entry's number is the charge number with -V.
            var entry = await journal.PostAsync(actor, businessDate, VoidSource, charge.Id,
                charge.Number + "-V", $"Void {charge.Number}: {reason}", draft, ct);
            // Links the new entry to the one it reverses, after posting.
            entry.ReversalOfId = posted.Id;

            charge.Status = DocumentStatus.Voided;
            charge.VoidedAtUtc = now;
            // An empty staff id is stored as no staff.
            charge.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            charge.VoidedByName = actor.StaffName;
            charge.VoidReason = reason;
            // The shift that took the cash back, or null when no cash was paid.
            charge.VoidShiftId = shiftId;

            audit.Record(actor, actor.TenantId, VoidCommandType, Source, charge.Id,
                new { status = "posted" }, new { status = "voided", charge.Number,
                    charge.ReceiptNumber, charge.Total, charge.PaidCash,
                    entry = entry.Number }, reason);
            // Unlike the post payload, the void payload also carries the void time, reason and
            // void fields.
            await outbox.AddAsync(actor, "purchase_later_charge.voided", Source, charge.Id,
                await PayloadAsync(charge, ct, voidedAtUtc: now, reason: reason), ct, 2);
            guard.Record(actor, r.CommandId, VoidCommandType, hash, Source, charge.Id);
            return charge.Id;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    public async Task<LaterChargeDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Any one of the three permissions allows reading; the charge must belong to the actor's
        // tenant.
        actor.RequireAny("purchase.post", "payment.make", "reports.view");
        var charge = await db.PurchaseLaterCharges.AsNoTracking()
            .Include(x => x.Items).Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Later charge", id);
        return (await ToDtosAsync(db, [charge], ct)).Single();
    }

    /// <summary>
    /// Lists a receipt's charges, voided ones included, oldest first, in the same shape as
    /// GetAsync.
    /// </summary>
    internal static async Task<IReadOnlyList<LaterChargeDto>> ForReceiptAsync(IStoreDb db,
        Guid receiptId, CancellationToken ct)
    {
        var charges = await db.PurchaseLaterCharges.AsNoTracking()
            .Include(x => x.Items).Include(x => x.Lines)
            .Where(x => x.ReceiptId == receiptId)
            .OrderBy(x => x.PostedAtUtc)
            .ToListAsync(ct);
        return await ToDtosAsync(db, charges, ct);
    }

    private static async Task<IReadOnlyList<LaterChargeDto>> ToDtosAsync(
        IStoreDb db, IReadOnlyList<PurchaseLaterCharge> charges, CancellationToken ct)
    {
        // One query fetches both the post and void journal numbers for all the charges at once.
        var ids = charges.Select(c => c.Id).ToList();
        var entries = await db.JournalEntries.AsNoTracking()
            .Where(e => ids.Contains(e.SourceId)
                && (e.SourceType == Source || e.SourceType == VoidSource))
            .Select(e => new
            {
                e.SourceId,
                e.SourceType,
                e.Number
            })
            .ToListAsync(ct);
        // Paid is Total minus OnSupplierBill. The void block appears only for a voided charge with
        // a void time. Either entry number is null when no matching entry is found.
        return charges.Select(c => new LaterChargeDto(
            c.Id, c.Number, c.ReceiptId, c.ReceiptNumber, c.BusinessDate, c.PostedAtUtc,
            c.Total, c.OnSupplierBill, c.Total - c.OnSupplierBill, c.Method,
            c.ToStock, c.ToCostOfSales, c.Status.ToString().ToLowerInvariant(),
            c.Items.OrderBy(i => i.LineNo).Select(i => new PurchaseChargeDto(
                i.Kind, i.Description, i.Amount, i.OnSupplierBill,
                i.Tender is { } t ? (TenderDto)t : null, i.MoneyAccountName)).ToList(),
            c.Lines.OrderBy(l => l.LineNo).Select(l => new LaterChargeLineDto(
                l.ReceiptLineId, l.ProductId, l.Description, l.BaseUnitCode,
                l.ReceivedBaseQty, l.OnHandBaseQty, l.Share, l.ToStock,
                l.ToCostOfSales)).ToList(),
            c.Reference, c.Notes, c.StaffName,
            c.Status == DocumentStatus.Voided && c.VoidedAtUtc is { } voided
                ? new DocumentVoidDto(voided, c.VoidedByName ?? string.Empty,
                    c.VoidReason ?? string.Empty, c.PaidCash,
                    entries.FirstOrDefault(e => e.SourceId == c.Id
                        && e.SourceType == VoidSource)?.Number)
                : null,
            entries.FirstOrDefault(e => e.SourceId == c.Id && e.SourceType == Source)?.Number))
            .ToList();
    }

    /// <summary>What the charge amounts to and where it would go, without taking it.</summary>
    private async Task<IReadOnlyList<Part>> PlanAsync(PurchaseReceipt receipt, decimal total,
        string method, CancellationToken ct)
    {
        // Lines are ordered by LineNo, and shares are indexed the same way; Share gets each line's
        // Net and its Qty plus FreeQty along with the method.
        var lines = receipt.Lines.OrderBy(l => l.LineNo).ToList();
        var shares = PurchaseCharges.Share(total, method,
            lines.Select(l => (l.Net, l.Qty + l.FreeQty)).ToList());
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        // Only rows with positive quantity count as still on the shelf, across every location and
        // state of the receipt's products.
        var balances = await db.StockBalances
            .Where(b => productIds.Contains(b.ProductId) && b.QtyBase > 0)
            .ToListAsync(ct);
        // Base unit code per product; a product without one falls back to the receipt line's unit.
        var bases = await db.ProductUnits.AsNoTracking()
            .Where(u => productIds.Contains(u.ProductId) && u.IsBase)
            .ToDictionaryAsync(u => u.ProductId, u => u.Code, ct);
        var plan = new Part[lines.Count];
        // Lines of one product are handled together because they share stock rows; the index i
        // puts each Part back in receipt order.
        foreach (var group in lines.Select((l, i) => (l, i)).GroupBy(x => x.l.ProductId))
        {
            var lns = group.ToList();
            var onHand = balances.Where(b => b.ProductId == group.Key)
                .OrderBy(b => b.LocationId).ThenBy(b => b.State).ToList();
            var received = lns.Sum(x => x.l.BaseQty);
            // On-hand is capped at what this receipt brought in, so older stock on the shelf draws
            // no more of the charge.
            var heldBase = Math.Min(onHand.Sum(b => b.QtyBase), received);

            // How much of the charge sits in the goods that have left the shelf, and how
            // much still sits in what is on it - in proportion to what is still there.
            var lineTotal = lns.Sum(x => shares[x.i]);
            // Example: product share 45, received 15, on hand 6 gives 18 to stock and 27 to cost
            // of sales; zero received sends everything to cost of sales and avoids dividing by
            // zero.
            var toStock = received <= 0 ? 0
                : Money.Round(lineTotal * heldBase / received);
            // The product's stock part is divided over its lines by their shares; a zero total
            // skips the allocation and leaves zeros.
            var lineSplit = lineTotal == 0 ? new decimal[lns.Count]
                : Allocation.Proportional(toStock, [.. lns.Select(x => shares[x.i])]);

            // The same stock part is divided over the balance rows by their quantities, e.g. rows
            // of 4 and 2 share 18; no stock part or no rows gives no spread.
            var spread = toStock == 0 || onHand.Count == 0 ? []
                : Allocation.Proportional(toStock, [.. onHand.Select(b => b.QtyBase)]);
            // Pairs each row with its value and drops zero values, so no zero revaluation is
            // planned.
            var pieces = onHand
                .Select((b, i) => (Row: b, Value: spread.Length > i ? spread[i] : 0m))
                .Where(x => x.Value > 0).ToList();
            // Held quantity is given to lines in order until the capped on-hand runs out: with 6
            // held, lines of 10 and 5 record 6 and 0.
            var stillHeld = heldBase;
            var next = 0;
            for (var n = 0; n < lns.Count; n++)
            {
                var (l, i) = lns[n];
                var heldLine = Math.Min(l.BaseQty, stillHeld);
                stillHeld -= heldLine;
                var lineToStock = lineSplit[n];
                var parts = new List<(StockBalance, decimal)>();
                // A shared cursor walks the pieces, so each line takes value from where the
                // previous line stopped; a partly used piece keeps its rest for the next line.
                while (lineToStock > 0 && next < pieces.Count)
                {
                    var (row, rowValue) = pieces[next];
                    var take = Math.Min(rowValue, lineToStock);
                    parts.Add((row, take));
                    lineToStock -= take;
                    if (take == rowValue) next++;
                    else pieces[next] = (row, rowValue - take);
                }
                plan[i] = new Part(l, bases.GetValueOrDefault(l.ProductId, l.UnitCode),
                    heldLine, shares[i], lineSplit[n], parts);
            }
        }
        return plan;
    }

    /// <summary>
    /// Preview line; cost of sales is the share minus the stock part, as in PostAsync.
    /// </summary>
    private static LaterChargeLineDto Dto(Part p) => new(p.Line.Id, p.Line.ProductId,
        p.Line.Description, p.BaseUnit, p.Line.BaseQty, p.OnHand, p.Share, p.ToStock,
        p.Share - p.ToStock);

    /// <summary>
    /// Both callers read without tracking; a receipt of another tenant counts as not found, and a
    /// voided one cannot take a charge.
    /// </summary>
    private async Task<PurchaseReceipt> ReceiptAsync(Actor actor, Guid receiptId,
        bool tracked, CancellationToken ct)
    {
        var query = db.PurchaseReceipts.Include(p => p.Lines)
            .Where(p => p.Id == receiptId && p.TenantId == actor.TenantId);
        var receipt = await (tracked ? query : query.AsNoTracking())
            .SingleOrDefaultAsync(ct)
            ?? throw new NotFoundException("Purchase receipt", receiptId);
        if (receipt.Status == DocumentStatus.Voided)
            throw new DomainException("later_charge.purchase_voided",
                $"{receipt.Number} was voided: a charge cannot be added to it.");
        return receipt;
    }

    /// <summary>
    /// Without voidedAtUtc it builds the posted payload; with it, the voided payload.
    /// </summary>
    private async Task<object> PayloadAsync(PurchaseLaterCharge c, CancellationToken ct,
        DateTime? voidedAtUtc = null, string? reason = null)
    {
        var moves = await db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == Source && m.SourceId == c.Id).ToListAsync(ct);
        // Adds movements the context tracks but the query did not return, skipping ids already
        // loaded, so a payload built in the posting write sees the new movements.
        moves.AddRange(db.InventoryMovements.Local.Where(m => m.SourceType == Source
            && m.SourceId == c.Id && moves.All(x => x.Id != m.Id)));
        // Names of all locations are loaded to label each allocation.
        var places = await db.Locations.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var items = c.Items.OrderBy(i => i.LineNo).Select(i => new
        {
            i.Kind, i.Description, i.Amount, i.OnSupplierBill, i.Tender,
            i.MoneyAccountId, i.MoneyAccountName,
            i.AccountCode, i.ShiftId
        }).ToList();
        // Each charge line lists its own stock movements as allocations, ordered by time and then
        // id.
        var lines = c.Lines.OrderBy(l => l.LineNo).Select(l => new
        {
            l.ReceiptLineId, l.ProductId,
            l.ReceivedBaseQty, l.OnHandBaseQty, l.Share, l.ToStock, l.ToCostOfSales,
            l.Id, l.Description, baseUnit = l.BaseUnitCode,
            allocations = moves.Where(m => m.SourceLineId == l.Id).OrderBy(m => m.OccurredAtUtc)
                .ThenBy(m => m.Id).Select(m => new
                {
                    m.LocationId,
                    location = places.GetValueOrDefault(m.LocationId),
                    state = m.State.ToString().ToLowerInvariant(),
                    value = m.Value
                }).ToList()
        }).ToList();
        return voidedAtUtc is { } v
            ? new
            {
                c.Id, c.Number, c.ReceiptId, c.ReceiptNumber, c.SupplierId, c.BusinessDate,
                voidedAtUtc = v, reason, paidCash = c.PaidCash, total = c.Total,
                onSupplierBill = c.OnSupplierBill, paid = c.Total - c.OnSupplierBill,
                c.PaidCash, c.Method, c.ToStock, c.ToCostOfSales, c.Reference, items, lines,
                c.StaffId, c.StaffName, c.CommandId, c.ShiftId, c.Notes,
                c.VoidedBy, c.VoidedByName, c.VoidShiftId
            }
            : new
            {
                c.Id, c.Number, c.ReceiptId, c.ReceiptNumber, c.SupplierId, c.BusinessDate,
                voidedAtUtc = (DateTime?)null, reason = (string?)null,
                paidCash = 0m, total = c.Total, onSupplierBill = c.OnSupplierBill,
                paid = c.Total - c.OnSupplierBill, c.PaidCash, c.Method, c.ToStock,
                c.ToCostOfSales, c.Reference, items, lines, c.StaffId, c.StaffName,
                c.CommandId, c.ShiftId, c.Notes
            };
    }

    /// <summary>
    /// Whitespace-only text counts as absent; trimmed text longer than max fails validation with
    /// the message under the field name, e.g. a 61-character reference.
    /// </summary>
    private static string? Clean(string? text, int max, string field, string message)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        return t.Length > max ? throw new DomainException("validation.failed",
            "Please correct the highlighted fields.",
            new Dictionary<string, object?> { [field] = message }) : t;
    }
}
