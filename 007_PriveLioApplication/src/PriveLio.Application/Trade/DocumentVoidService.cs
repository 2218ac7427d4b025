/*
 * Voids posted purchase bills, stock adjustments, expenses and owner cash movements, and moves a
 * bill to another supplier. Each public method runs its work inside one uow.WriteAsync call. Each
 * one checks permissions, hashes the request and asks the command guard whether the CommandId was
 * already handled. It then requires a reason, loads the document within the actor's tenant and
 * checks its status. After that it does whatever stock, drawer and journal work the document
 * needs, sets the document's fields, writes an audit row and an outbox event, and calls
 * guard.Record last. The result is then read back as a DTO outside the write. Private helpers
 * share the reason check, the same-day rule, the open-drawer lookup, the stock-still-here check
 * and the mirrored journal entry.
 */
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Operations;
using PriveLio.Application.Parties;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Trade;

/// <summary>
/// Voids a document that has already been posted, as one transaction:
///
///   - the original is never changed.  Its journal entry is undone by one
///     reversing entry, its stock by stock movements of the opposite sign,
///     and its cash by a movement back through an open drawer;
///   - nothing is undone after it has been built upon: a bill or an
///     adjustment goes only while the goods it brought in are still here
///     and untouched since;
///   - a reason is required;
///   - the audit log and the outbox record who voided it and why.
///
/// This service handles purchase bills (and a change of their supplier),
/// stock adjustments, expenses and the owner's cash movements.
/// </summary>
public sealed class DocumentVoidService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    StockLedger stock,
    JournalPoster journal,
    Outbox outbox,
    Audit audit,
    PurchaseService purchases,
    StockAdjustmentService adjustments,
    CashMovementService cash,
    IClock clock)
{
    /// <summary>
    /// These source types are written on the reversing entries and on the movement sources of a
    /// void. They differ from the source types used to find the originals ("purchase",
    /// "stock_adjustment", "expense", "owner_drawing", "owner_capital"), so ReverseAsync's lookup
    /// by the original source type does not match a reversal.
    /// </summary>
    public const string PurchaseVoidSource = "purchase_void";
    public const string AdjustmentVoidSource = "stock_adjustment_void";
    public const string ExpenseVoidSource = "expense_void";
    public const string OwnerDrawingVoidSource = "owner_drawing_void";
    public const string OwnerCapitalVoidSource = "owner_capital_void";
    /// <summary>Source of the entry that moves a bill's balance from the
    /// supplier it was entered under to another one
    /// (<see cref="ChangeSupplierAsync"/>).</summary>
    public const string SupplierChangeSource = "purchase_supplier_change";

    /// <summary>
    /// Voids a posted purchase bill: it checks rights and the bill's state, refunds cash through a
    /// drawer, sends the received stock back out and rolls the linked order back. It then reverses
    /// the journal entry, marks the bill voided, and returns the bill as PurchaseService reads it
    /// after the write.
    /// </summary>
    public async Task<PurchaseDto> VoidPurchaseAsync(Actor actor, Guid receiptId,
        VoidDocumentRequest r, CancellationToken ct)
    {
        // Either right gets past this first check. Which one is really needed depends on the
        // bill's business date, and that is checked inside the transaction further down.
        actor.RequireAny("purchase.void", "purchase.correct");
        // The hash covers the receipt id and every field of the request. The guard receives it
        // together with the CommandId, not just the CommandId alone.
        var hash = RequestHash.Of(new { receiptId, r });

        // Everything that changes data runs inside this one unit of work. It returns the receipt
        // id, which is used to read the bill back once the write is done.
        var recordedId = await uow.WriteAsync(async () =>
        {
            // If this CommandId was already recorded for "purchase.void", the recorded id comes
            // back at once and nothing is redone. A retried request therefore gets the same bill
            // back instead of the "already voided" error below.
            if (await guard.ExistingResultAsync(r.CommandId, "purchase.void",
                    hash, ct) is { } done)
            {
                return done;
            }

            // The reason is checked before anything is loaded. A null, empty or whitespace-only
            // reason throws; any other reason is stored trimmed.
            var reason = Reason(r.Reason, "purchase.void_reason_required",
                "Enter the reason for voiding the bill.",
                "Say why (wrong supplier, entered twice, wrong quantities…).");

            // The tenant filter makes a receipt of another tenant look exactly like a missing one
            // (NotFoundException).
            var receipt = await db.PurchaseReceipts.Include(p => p.Lines)
                .SingleOrDefaultAsync(p => p.Id == receiptId
                                           && p.TenantId == actor.TenantId, ct)
                              ?? throw new NotFoundException("Purchase receipt", receiptId);

            // A second void under a new CommandId ends here. A retry with the same CommandId has
            // already returned above.
            if (receipt.Status == DocumentStatus.Voided)
            {
                throw new DomainException("purchase.already_voided",
                    receipt.Number + " is already voided.");
            }

            // The clock is read once. The void timestamp, the business date of the reversing entry
            // and the business date of the stock movements all come from this same instant.
            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);

            // A bill of today needs the right to void it; an older one can
            // only be voided by someone allowed to correct purchases.
            if (receipt.BusinessDate == today)
            {
                // A bill of today needs "purchase.void" itself. An actor holding only
                // "purchase.correct" passed RequireAny above but is refused here.
                actor.Require("purchase.void");
            }
            else if (!actor.Can("purchase.correct"))
            {
                // Here the dates differ, so SameDay always throws the too-late error with this
                // hint. An older bill goes through only when the actor holds "purchase.correct",
                // which skips both branches.
                SameDay(receipt.BusinessDate, today, receipt.Number,
                    "purchase.void_too_late",
                    "An owner can still void it while its goods are untouched;"
                    + " otherwise send the goods back on Supplier returns, or ask"
                    + " the supplier for a credit note.");
            }

            // A charge added against the bill after it was posted stands on
            // its own and has to be voided first.
            var later = await db.PurchaseLaterCharges.AsNoTracking()
                .Where(c => c.ReceiptId == receipt.Id
                            && c.Status == DocumentStatus.Posted)
                .Select(c => c.Number)
                .ToListAsync(ct);
            // Any posted later charge blocks the void. All their numbers are listed in the message
            // and under "laterCharges" in the details.
            if (later.Count > 0)
            {
                throw new DomainException("purchase.void_later_charges",
                    $"{receipt.Number} has a charge added after it was posted"
                    + $" ({string.Join(", ", later)}): void that first,"
                    + " then the bill.",
                    new Dictionary<string, object?> { ["laterCharges"] = later });
            }

            // This is the cash part of what was paid with the bill, as PurchaseService works it
            // out. Only that part needs a drawer.
            var cashBack = PurchaseService.CashPaid(receipt);
            // A drawer is looked up only when there is cash to give back. DrawerAsync throws when
            // no shift is open, so a bill paid entirely by other tenders can be voided without any
            // shift.
            var shiftId = cashBack > 0
                ? await DrawerAsync(actor, receipt.ShiftId, r.CounterId,
                    cashBack, receipt.Number, "paid with", ct)
                : null;

            // LineId starts as null; each movement below sets its own LineId with a `with` copy.
            // The business date is today, not the bill's date.
            var source = new MovementSource(PurchaseVoidSource, receipt.Id, LineId: null,
                BusinessDate: today);

            // Loads every movement the bill posted, in both directions, without tracking. Only the
            // incoming ones are checked and reversed.
            var movements = await db.InventoryMovements.AsNoTracking()
                .Where(m => m.SourceType == "purchase"
                            && m.SourceId == receipt.Id)
                .ToListAsync(ct);

            // Maps product id to the description of that product's first line on the bill. When a
            // product is on several lines, the first description wins. The map is used only for
            // names in messages and movements.
            var names = receipt.Lines.GroupBy(l => l.ProductId).ToDictionary(
                g => g.Key, g => g.First().Description);

            // Runs before any stock is issued. A shortage, or stock that went out after the bill,
            // throws before the issue loop starts.
            await CheckStillHereAsync(actor, movements, names,
                receipt.PostedAtUtc, receipt.Number, "purchase", "Send the goods back on Supplier returns instead.",
                ct);

            // Each receipt goes back out with its own value and its own lots.
            foreach (var m in movements
                         .Where(t => t.QtyBase > 0)
                         .OrderBy(t => t.OccurredAtUtc).ThenBy(t => t.Id))
            {
                // The lots this receipt movement created are handed to the issue, so the stock
                // goes out of those same lots.
                var lots = await StockLots.OfMovementAsync(db, m.Id, ct);
                // Issues the same base quantity at the value it came in at (m.Value), under the
                // unit snapshot it was entered in. Movements are taken in time order and then by
                // id, so repeated runs handle them in the same order.
                await stock.IssueValueAsync(actor, m.LocationId, m.ProductId,
                    m.State, names.GetValueOrDefault(m.ProductId, "?"),
                    m.QtyBase, m.Value, MovementType.PurchaseVoid,
                    source with { LineId = m.SourceLineId },
                    new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor), ct,
                    lots);
            }

            // The order the bill was received against takes back what the
            // bill received; on a closed order that quantity is cancelled.
            PurchaseOrderState? orderState = null;
            // Only a bill received against a purchase order touches an order.
            if (receipt.PurchaseOrderId is { } orderId)
            {
                // If the order is no longer found, the order step is skipped and orderState stays
                // null.
                var order = await db.PurchaseOrders.Include(o => o.Lines)
                    .SingleOrDefaultAsync(o => o.Id == orderId, ct);

                if (order is not null)
                {
                    foreach (var line in receipt.Lines)
                    {
                        // A bill line with no matching order line is skipped.
                        var row = order.Lines.SingleOrDefault(x => x.Id == line.PurchaseOrderLineId);
                        if (row is null)
                        {
                            continue;
                        }

                        // Takes the bill's quantities off the order line. Example: 30 base units
                        // received, of which this bill line brought 12, leaves 18. Free quantity
                        // is held in entry units, so it is scaled: 2 free boxes with Factor 6 take
                        // 12 off FreeReceivedBaseQty.
                        row.ReceivedBaseQty -= line.BaseQty;
                        row.FreeReceivedBaseQty -= line.FreeQty * line.Factor;
                        row.BilledValue -= line.Net;
                        // On a closed or cancelled order, the quantity given back is also added to
                        // CancelledBaseQty, so it is not counted as outstanding again.
                        if (order.Status is PurchaseOrderStatus.Closed or PurchaseOrderStatus.Cancelled)
                        {
                            row.CancelledBaseQty += line.BaseQty;
                        }
                    }

                    // Only a partly received or received order gets a new status; Open, Closed and
                    // Cancelled orders keep theirs. If every line now has nothing received, the
                    // order is Open. If every line has nothing outstanding, it is Received.
                    // Otherwise it is PartlyReceived.
                    if (order.Status is PurchaseOrderStatus.PartlyReceived or PurchaseOrderStatus.Received)
                    {
                        order.Status = order.Lines.All(l => l.ReceivedBaseQty == 0)
                            ? PurchaseOrderStatus.Open
                            : order.Lines.All(l => l.OutstandingBaseQty == 0)
                                ? PurchaseOrderStatus.Received
                                : PurchaseOrderStatus.PartlyReceived;
                    }

                    // The version goes up whenever the order was found, even when none of its
                    // lines matched the bill.
                    order.Version++;
                    // The order's state after the rollback is sent with the outbox event.
                    orderState = PurchaseOrderService.State(order);
                }
            }

            // After a change of supplier the bill's balance stands on the
            // supplier it now names, so the reversal lands there.
            var supplierChanged = await db.PurchaseSupplierChanges
                .AnyAsync(c => c.ReceiptId == receipt.Id, ct);
            // After a supplier change, receipt.SupplierId already holds the new supplier, because
            // ChangeSupplierAsync wrote it there. The original entry's payable lines still name
            // the old supplier. Passing the current supplier sends the reversal's account-2000
            // supplier lines to it, the supplier the transfer entry moved the balance to.
            Guid? changedFrom = supplierChanged ? receipt.SupplierId : null;
            // posted is null when the bill has no journal entry, or an entry with no lines. That
            // is why the audit row reads posted?.Number.
            var posted = await ReverseAsync(actor, "purchase", receipt.Id,
                PurchaseVoidSource, receipt.Number, reason,
                shiftId, today, ct, supplier: changedFrom);

            // The void fields are written only after the stock and journal steps have succeeded.
            receipt.Status = DocumentStatus.Voided;
            receipt.VoidedAtUtc = now;
            // An empty staff id is stored as null, while the staff name is still kept.
            receipt.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            receipt.VoidedByName = actor.StaffName;
            receipt.VoidReason = reason;
            receipt.VoidShiftId = shiftId;

            // Before and after states go to the audit row, together with the cash returned and the
            // number of the reversing entry.
            audit.Record(actor, actor.TenantId, "purchase.void", "purchase_receipt",
                receipt.Id, new { status = "posted" },
                new { status = "voided", receipt.Number, receipt.SupplierName, receipt.Total, cashBack, posted = posted?.Number },
                reason);

            // The place name is looked up once and repeated on every outbox line.
            var place = await StockPlaces.NameAsync(db, receipt.LocationId, ct);

            // The event carries the order's new state and, for each line, the landed cost, so
            // readers of the event do not have to load the bill again.
            await outbox.AddAsync(actor, "purchase_receipt.voided", "purchase_receipt",
                receipt.Id,
                new
                {
                    receipt.Id,
                    receipt.Number,
                    receipt.SupplierId,
                    receipt.BusinessDate,
                    VoidedAtUtc = now,
                    Reason = reason,
                    receipt.Total,
                    receipt.PaidAmount,
                    CashPaid = cashBack,
                    receipt.PurchaseOrderId,
                    receipt.PaidWith,
                    OrderState = orderState,
                    receipt.ChargesTotal,
                    receipt.ChargesOnBill,
                    Lines = receipt.Lines.OrderBy(l => l.LineNo).Select(l => new
                    {
                        l.Id,
                        l.ProductId,
                        l.BaseQty,
                        l.Net,
                        l.PurchaseOrderLineId,
                        receipt.LocationId,
                        Place = place,
                        LandedCost = l.LandedCost,
                    }),
                    receipt.VoidedBy,
                    receipt.VoidedByName,
                    receipt.VoidShiftId,
                    r.CommandId,
                    VoidedOn = today,
                },
                ct);

            // The guard is recorded last, inside the same unit of work. A retry finds it only when
            // this whole void went through.
            guard.Record(actor, r.CommandId, "purchase.void", hash,
                "purchase_receipt", receipt.Id);
            return receipt.Id;
        }, ct);

        // The bill is read back outside the write, so the DTO shows its voided state.
        return await purchases.GetAsync(actor, recordedId, ct);
    }

    /// <summary>
    /// Changes the supplier a bill is charged to.
    /// The bill's own journal is not touched: one entry moves the balance the
    /// bill stands by from the supplier it was entered under to the supplier
    /// it actually came from, and the change itself is recorded on
    /// <see cref="PurchaseSupplierChange"/> and echoed through the audit row
    /// and the outbox.
    ///
    /// Allowed only while the goods of the bill are still here and untouched,
    /// while no charge was added against it later, and while nothing has been
    /// paid against it since it was entered. A bill received against an order
    /// or paid from the supplier's advance is voided and entered again under
    /// its real supplier instead.
    /// </summary>
    public async Task<PurchaseDto> ChangeSupplierAsync(Actor actor, Guid receiptId,
        ChangePurchaseSupplierRequest r, CancellationToken ct)
    {
        // Only "purchase.correct" allows a change of supplier. There is no same-day limit; the
        // stock, payment and charge checks below decide instead.
        actor.Require("purchase.correct");
        var hash = RequestHash.Of(new { receiptId, r });

        var recordedId = await uow.WriteAsync(async () =>
        {
            // Uses its own command name, so a CommandId used for a void is a separate command
            // here.
            if (await guard.ExistingResultAsync(r.CommandId, "purchase.change_supplier",
                    hash, ct) is { } done)
            {
                return done;
            }

            // Follows the same rule as for voids: a blank reason throws, any other reason is
            // trimmed.
            var reason = Reason(r.Reason, "purchase.change_reason_required",
                "Enter the reason for changing the supplier.",
                "Say why (entered under the wrong supplier, the supplier's other firm…).");

            var receipt = await db.PurchaseReceipts.Include(p => p.Lines)
                .SingleOrDefaultAsync(p => p.Id == receiptId
                                           && p.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Purchase receipt", receiptId);

            // The target supplier must belong to the actor's tenant, or it counts as not found.
            var to = await db.Suppliers.AsNoTracking()
                .SingleOrDefaultAsync(s => s.Id == r.SupplierId
                                           && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Supplier", r.SupplierId);

            // A voided bill has no balance left to move.
            if (receipt.Status == DocumentStatus.Voided)
            {
                throw new DomainException("purchase.already_voided",
                    receipt.Number + " is voided.");
            }

            // Choosing the same supplier is refused. The hint goes under "supplierId" in the
            // details, next to the field it concerns.
            if (to.Id == receipt.SupplierId)
            {
                throw new DomainException("purchase.same_supplier",
                    receipt.Number + " is already " + to.Name + "'s.",
                    new Dictionary<string, object?>
                    {
                        ["supplierId"] = "Choose the supplier the bill really came from.",
                    });
            }

            // A bill received against a purchase order or paid from the
            // supplier's advance is tied to its supplier.
            if (ChangeRefusal(receipt, to) is { } cannot)
            {
                // The refusal text from ChangeRefusal becomes the message: for a bill received
                // against an order, or a bill paid from the supplier's advance.
                throw new DomainException("purchase.change_supplier_refused", cannot);
            }

            // A charge added against this bill after it was posted stands
            // on the bill's old supplier.
            var later = await db.PurchaseLaterCharges.AsNoTracking()
                .Where(c => c.ReceiptId == receipt.Id
                            && c.Status == DocumentStatus.Posted)
                .Select(c => c.Number)
                .ToListAsync(ct);
            // A later charge stands on the old supplier, so any posted one blocks the change.
            if (later.Count > 0)
            {
                throw new DomainException("purchase.change_supplier_refused",
                    $"{receipt.Number} has a charge added after it was posted"
                    + $" ({string.Join(", ", later)}). Its supplier can be changed"
                    + " only without one.",
                    new Dictionary<string, object?> { ["laterCharges"] = later });
            }

            // Money paid against the bill since it was entered belongs to the
            // old supplier's account.
            var charge = (await OpenItems.ChargesAsync(db, actor.TenantId,
                    PartyType.Supplier, receipt.SupplierId, ct))
                .FirstOrDefault(c => c.SourceType == "purchase" && c.SourceId == receipt.Id);
            // Settlements of type "paid_with_bill" are left out, because the PaidAmount lines of
            // the transfer entry below move them. Any other settlement counts as a payment made
            // later.
            var settlements = charge?.Settlements
                .Where(s => s.SourceType != "paid_with_bill").ToList()
                ?? new List<SettlementDto>();
            // The allocation query runs only when no settlement was found. Either kind of payment
            // is enough to refuse the change.
            var paidSince = settlements.Count > 0
                || await db.PaymentAllocations.AnyAsync(a => a.SourceType == "purchase"
                                                             && a.SourceId == receipt.Id, ct);
            if (paidSince)
            {
                // Each settling document is named once, even when it settled the bill in several
                // parts.
                var settledBy = settlements.Select(s => s.DocumentNumber).Distinct().ToList();
                throw new DomainException("purchase.change_supplier_paid",
                    receipt.Number + " is settled in part by payments to "
                    + receipt.SupplierName + " since it was entered"
                    + (settlements.Count > 0 ? " (" + string.Join(", ", settledBy) + ")" : string.Empty)
                    + ". Those payments were " + receipt.SupplierName + "'s:"
                    + " settle it with them, or void the bill and enter it"
                    + " again for " + to.Name + ".",
                    new Dictionary<string, object?>
                    {
                        ["settledBy"] = settledBy,
                    });
            }

            // The same supplier invoice number is to be entered once per
            // supplier.
            var invoiceNo = receipt.SupplierInvoiceNo;
            // Only a bill that has an invoice number is checked. The comparison ignores case, so
            // "inv-7" and "INV-7" count as the same invoice. Only posted bills of the target
            // supplier are searched. This bill still names the old supplier, so it cannot match
            // itself.
            if (invoiceNo is not null)
            {
                var duplicate = await db.PurchaseReceipts.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.TenantId == actor.TenantId
                                && p.SupplierId == to.Id
                                && p.Status == DocumentStatus.Posted
                                && p.SupplierInvoiceNo != null
                                && p.SupplierInvoiceNo.ToLower()
                                    == invoiceNo.ToLower(), ct);
                if (duplicate is not null)
                {
                    throw new DomainException("purchase.duplicate_invoice",
                        $"Invoice {invoiceNo} from {to.Name} was already" +
                        $" received as {duplicate.Number} on {duplicate.BusinessDate:dd-MM-yyyy}.",
                        new Dictionary<string, object?>
                        {
                            ["receiptId"] = duplicate.Id,
                            ["receiptNumber"] = duplicate.Number,
                        });
                }
            }

            // The goods must still be here, untouched since the bill.
            var moves = await db.InventoryMovements.AsNoTracking()
                .Where(m => m.SourceType == "purchase"
                            && m.SourceId == receipt.Id)
                .ToListAsync(ct);
            var names = receipt.Lines.GroupBy(l => l.ProductId).ToDictionary(
                g => g.Key, g => g.First().Description);
            // The kind "purchase_change" makes the error codes
            // "purchase.change_supplier_stock_short" and "purchase.change_supplier_stock_moved".
            // It also makes the message say "changed" instead of "voided".
            await CheckStillHereAsync(actor, moves, names,
                receipt.PostedAtUtc, receipt.Number, "purchase_change",
                "Settle it with the supplier it was entered under (a payment or"
                + " their credit note) instead.", ct);

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);

            // The old supplier is kept before the receipt is overwritten further down. The entry,
            // the change row, the audit row and the outbox event all use it.
            var fromSupplierId = receipt.SupplierId;
            var fromSupplierName = receipt.SupplierName;

            // The bill's total comes off the old supplier and onto the new
            // one; what was paid with the bill stays where it was paid.
            var built = new JournalDraft()
                .Debit("2000", receipt.Total, PartyType.Supplier, fromSupplierId)
                .Credit("2000", receipt.Total, PartyType.Supplier, to.Id);
            // Example: a total of 10,000 with 4,000 paid with the bill. The old supplier is
            // debited 10,000 and credited 4,000, so 6,000 comes off. The new supplier is credited
            // 10,000 and debited 4,000, so 6,000 goes on. Each pair balances, and the 6,000 equals
            // change.Amount.
            if (receipt.PaidAmount > 0)
            {
                built = built
                    .Credit("2000", receipt.PaidAmount,
                        PartyType.Supplier, fromSupplierId)
                    .Debit("2000", receipt.PaidAmount,
                        PartyType.Supplier, to.Id);
            }
            // The entry is posted under SupplierChangeSource, so ReverseAsync's "purchase" lookup
            // never picks it up. A later void of the bill instead uses the supplier parameter to
            // land its reversal on the new supplier.
            var entry = await journal.PostAsync(actor, today, SupplierChangeSource,
                receipt.Id, receipt.Number,
                $"{receipt.Number} moved from {fromSupplierName} to {to.Name}: {reason}",
                built, ct);

            // VoidPurchaseAsync checks whether a row like this exists for the bill. Amount is what
            // is still owed: Total minus PaidAmount.
            var change = new PurchaseSupplierChange
            {
                Id = Ids.New(), TenantId = actor.TenantId,
                ReceiptId = receipt.Id,
                FromSupplierId = fromSupplierId,
                FromSupplierName = fromSupplierName,
                ToSupplierId = to.Id,
                ToSupplierName = to.Name,
                Amount = receipt.Total - receipt.PaidAmount,
                Reason = reason,
                BusinessDate = today,
                ChangedAtUtc = now,
                StaffId = actor.StaffId,
                StaffName = actor.StaffName,
                CommandId = r.CommandId,
            };

            db.PurchaseSupplierChanges.Add(change);
            // The bill now names the new supplier. Its own journal entry is left as it was.
            receipt.SupplierId = to.Id;
            receipt.SupplierName = to.Name;

            // The audit row's before state is the old supplier and its after state is the new one,
            // together with the amounts and the number of the transfer entry.
            audit.Record(actor, actor.TenantId, "purchase.change_supplier",
                "purchase_receipt", receipt.Id,
                new { SupplierId = fromSupplierId, SupplierName = fromSupplierName },
                new
                {
                    SupplierId = to.Id, SupplierName = to.Name,
                    receipt.Number, receipt.Total, receipt.PaidAmount,
                    change.Amount, entry = entry.Number,
                }, reason);

            await outbox.AddAsync(actor, "purchase_receipt.supplier_changed",
                "purchase_receipt", receipt.Id,
                new
                {
                    ChangeId = change.Id,
                    ReceiptId = receipt.Id,
                    receipt.Number,
                    receipt.BusinessDate,
                    FromSupplierId = fromSupplierId,
                    FromSupplierName = fromSupplierName,
                    ToSupplierId = to.Id,
                    ToSupplierName = to.Name,
                    receipt.Total,
                    receipt.PaidAmount,
                    Owed = change.Amount,
                    ChangedOn = today,
                    ChangedAtUtc = now,
                    Reason = reason,
                    change.StaffId,
                    change.StaffName,
                    CommandId = r.CommandId,
                },
                ct, 1);

            // As with a void, the guard is recorded last, inside the same unit of work.
            guard.Record(actor, r.CommandId, "purchase.change_supplier", hash,
                "purchase_receipt", receipt.Id);
            return receipt.Id;
        }, ct);

        return await purchases.GetAsync(actor, recordedId, ct);
    }

    /// <summary>
    /// Voids a stock adjustment: the reverse of each of its movements, at
    /// the value it moved.
    ///
    /// Goods it added that have since been sold, moved or adjusted cannot be
    /// taken back; record a new, opposite adjustment for those instead.
    /// </summary>
    public async Task<StockAdjustmentDto> VoidStockAdjustmentAsync(Actor actor,
        Guid adjustmentId, VoidDocumentRequest r, CancellationToken ct)
    {
        // Voiding an adjustment needs only this one right; the date is checked separately below.
        actor.Require("stock_adjustment.void");
        var hash = RequestHash.Of(new { adjustmentId, r });

        var recorded = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId,
                    "stock_adjustment.void", hash, ct) is { } done)
            {
                return done;
            }

            var reason = Reason(r.Reason, "adjustment.void_reason_required",
                "Enter the reason for voiding the adjustment.",
                "Say why (wrong item, counted again, entered twice…).");

            // The lines are loaded only for product names and for the outbox event; the reversal
            // works from the adjustment's movements.
            var adj = await db.StockAdjustments.Include(a => a.Lines)
                          .SingleOrDefaultAsync(a => a.Id == adjustmentId
                                                     && a.TenantId == actor.TenantId, ct)
                      ?? throw new NotFoundException("Stock adjustment", adjustmentId);

            if (adj.Status == DocumentStatus.Voided)
            {
                throw new DomainException("adjustment.already_voided",
                    adj.Number + " is already voided.");
            }

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);

            // The check applies to every adjustment. An adjustment from an earlier business date
            // always throws, whatever rights the actor has.
            SameDay(adj.BusinessDate, today, adj.Number,
                "adjustment.void_too_late", "Record a new adjustment instead.");

            var source = new MovementSource(AdjustmentVoidSource, adj.Id, LineId: null,
                BusinessDate: today);

            // Loads both what the adjustment added (positive) and what it removed (negative).
            var moves = await db.InventoryMovements.AsNoTracking()
                .Where(m => m.SourceType == "stock_adjustment"
                            && m.SourceId == adj.Id)
                .ToListAsync(ct);
            var names = adj.Lines.GroupBy(l => l.ProductId).ToDictionary(
                g => g.Key, g => g.First().Description);
            // Only additions are checked for still being here. Removals are about to come back in,
            // so they need no check. The adjustment's own movements are excluded from the
            // moved-out test.
            await CheckStillHereAsync(actor, moves, names,
                adj.PostedAtUtc, adj.Number, "adjustment",
                "Record a new adjustment instead.", ct, movedSince: true);

            // What the adjustment added goes back out first, then what it
            // took out comes back in, on the lots it moved.
            foreach (var m in moves.OrderBy(t => t.QtyBase < 0).ThenBy(t => t.OccurredAtUtc).ThenBy(t => t.Id))
            {
                var snap = new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor);
                var lots = await StockLots.OfMovementAsync(db, m.Id, ct);
                // The loop sorts on QtyBase < 0, where false comes before true, so additions are
                // reversed before removals. An addition is issued back out at its recorded value
                // from its own lots. A removal is received back with its quantity and value
                // negated. Example: a movement of -5 valued -250 comes back as 5 valued 250.
                if (m.QtyBase > 0)
                {
                    await stock.IssueValueAsync(actor, m.LocationId, m.ProductId, m.State,
                        names.GetValueOrDefault(m.ProductId, "?"), m.QtyBase, m.Value,
                        MovementType.AdjustmentVoid, source with { LineId = m.SourceLineId },
                        snap, ct, lots);
                }
                else
                {
                    // The stock comes back into the lots the removal took from.
                    await stock.ReceiveAsync(actor, m.LocationId, m.ProductId, m.State,
                        -m.QtyBase, -m.Value, MovementType.AdjustmentVoid,
                        source with { LineId = m.SourceLineId }, snap, ct,
                        LotPlan.Into(lots, LotRest.NoDate));
                }
            }

            // Adjustments move no cash, so no drawer is passed.
            var posted = await ReverseAsync(actor, "stock_adjustment", adj.Id,
                AdjustmentVoidSource, adj.Number, reason, null, today, ct);

            adj.Status = DocumentStatus.Voided;
            adj.VoidedAtUtc = now;
            // Like the other voids, an empty staff id is stored as null.
            adj.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            adj.VoidedByName = actor.StaffName;
            adj.VoidReason = reason;

            // Kind is written as text in the audit row.
            audit.Record(actor, actor.TenantId, "stock_adjustment.void", "stock_adjustment",
                adj.Id, new { status = "posted" },
                new { status = "voided", adj.Number, Kind = adj.Kind.ToString(), adj.ValueTotal, posted = posted?.Number }, reason);

            // The place name is repeated on each outbox line.
            var place = await StockPlaces.NameAsync(db, adj.LocationId, ct);

            await outbox.AddAsync(actor, "stock_adjustment.voided", "stock_adjustment",
                adj.Id,
                new
                {
                    adj.Id,
                    adj.Number,
                    adj.Kind,
                    adj.BusinessDate,
                    VoidedAtUtc = now,
                    Reason = reason,
                    adj.ValueTotal,
                    Lines = adj.Lines.Select(l => new
                    {
                        l.Id,
                        l.ProductId,
                        l.BaseQty,
                        l.Value,
                        l.State,
                        adj.LocationId,
                        Place = place,
                    }),
                    adj.VoidedBy,
                    adj.VoidedByName,
                    CommandId = r.CommandId,
                },
                ct);

            guard.Record(actor, r.CommandId, "stock_adjustment.void", hash,
                "stock_adjustment", adj.Id);
            return adj.Id;
        }, ct);

        // The adjustment is read back after the write through StockAdjustmentService.
        return await adjustments.GetAsync(actor, recorded, ct);
    }

    /// <summary>
    /// Voids an expense: the cash it took (when it was cash) goes back
    /// through the drawer, and the entry is reversed.
    /// </summary>
    public async Task<CashMovementDto> VoidExpenseAsync(Actor actor,
        Guid movementId, VoidDocumentRequest r, CancellationToken ct)
    {
        // Voiding an expense needs "expense.void".
        actor.Require("expense.void");
        var hash = RequestHash.Of(new { movementId, r });

        var recordedId = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, "expense.void",
                    hash, ct) is { } done)
            {
                return done;
            }

            var reason = Reason(r.Reason, "expense.void_reason_required",
                "Enter the reason for voiding the expense.",
                "Say why (wrong amount, entered twice, not paid after all…).");

            // Expenses are cash movements. The kind is checked next, so other kinds loaded by this
            // id are refused.
            var m = await db.CashMovements.SingleOrDefaultAsync(x => x.Id == movementId
                && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Expense", movementId);

            // Any kind other than Expense is refused here, owner movements included; those go
            // through VoidOwnerCashAsync.
            if (m.Kind != CashMovementKind.Expense)
            {
                throw new DomainException("expense.void_not_expense",
                    m.Number + " is cash moved between a drawer and the bank,"
                    + " not an expense. Record the opposite movement instead.");
            }

            if (m.Status == DocumentStatus.Voided)
            {
                throw new DomainException("expense.already_voided", m.Number + " is already voided.");
            }

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);

            // Only an expense of today's business date can be voided.
            SameDay(m.BusinessDate, today, m.Number,
                "expense.void_too_late", "Record the money coming back as its own entry instead.");

            // Only a cash expense gives back money, and it gives back its full amount. Other
            // tenders need no drawer.
            var cashBack = m.Tender == Tender.Cash ? m.Amount : 0m;
            var shiftId = cashBack > 0
                ? await DrawerAsync(actor, m.ShiftId, r.CounterId, cashBack,
                    m.Number, "paid for", ct)
                : null;

            // The original entry is found under source type "expense". Any cash lines in the
            // reversal go through the drawer found above.
            var posted = await ReverseAsync(actor, "expense", m.Id, ExpenseVoidSource,
                m.Number, reason, shiftId, today, ct);

            m.Status = DocumentStatus.Voided;
            m.VoidedAtUtc = now;
            m.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            m.VoidedByName = actor.StaffName;
            m.VoidReason = reason;
            // VoidShiftId records the drawer the money came back into. It is null when there was
            // no cash.
            m.VoidShiftId = shiftId;

            audit.Record(actor, actor.TenantId, "expense.void", "cash_movement", m.Id,
                new { status = "posted" },
                new { status = "voided", m.Number, m.Category, m.Amount, cashBack, posted = posted?.Number },
                reason);

            await outbox.AddAsync(actor, "expense.voided", "cash_movement", m.Id,
                new
                {
                    m.Id,
                    m.Number,
                    m.Category,
                    m.AccountCode,
                    m.Amount,
                    m.Tender,
                    m.BusinessDate,
                    VoidedAtUtc = now,
                    Reason = reason,
                    CashPaid = cashBack,
                    m.VoidedByName,
                    m.VoidedBy,
                    m.VoidShiftId,
                    r.CommandId,
                },
                ct);

            guard.Record(actor, r.CommandId, "expense.void", hash, "cash_movement", m.Id);
            return m.Id;
        }, ct);

        // The movement is read back by listing with its id. Single requires exactly one row in the
        // list.
        return (await cash.ListAsync(actor, null, null, ct, recordedId)).Single();
    }

    /// <summary>
    /// Voids a drawing or a capital put-in: the cash it moved (when it went
    /// through a till) goes back through a drawer, and the entry is
    /// reversed.  Both movements are part of the Owner's Account figure, so
    /// the repair is a reversal that leaves a trace, not a deletion.
    /// </summary>
    public async Task<CashMovementDto> VoidOwnerCashAsync(Actor actor,
        Guid movementId, VoidDocumentRequest r, CancellationToken ct)
    {
        // Voiding owner cash needs "cash.owner".
        actor.Require("cash.owner");
        var hash = RequestHash.Of(new { movementId, r });

        var recordedId = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, "owner_cash.void",
                    hash, ct) is { } done)
            {
                return done;
            }

            var reason = Reason(r.Reason, "owner_cash.void_reason_required",
                "Enter the reason for voiding it.",
                "Say why (wrong amount, entered twice, the wrong way round…).");

            var m = await db.CashMovements.SingleOrDefaultAsync(x => x.Id == movementId
                && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Owner's cash", movementId);

            // Only drawings and capital put-ins are accepted here.
            if (m.Kind is not (CashMovementKind.OwnerDrawing or CashMovementKind.OwnerCapital))
            {
                throw new DomainException("owner_cash.void_not_owner_cash",
                    m.Number + " is not the owner's own cash taken out or put in.");
            }

            if (m.Status == DocumentStatus.Voided)
            {
                throw new DomainException("owner_cash.already_voided",
                    m.Number + " is already voided.");
            }

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);

            // Only a movement of today's business date can be voided.
            SameDay(m.BusinessDate, today, m.Number, "owner_cash.void_too_late",
                "Record the opposite instead (the owner put the cash back, or took"
                + " it out again).");

            var drawing = m.Kind == CashMovementKind.OwnerDrawing;
            // The amount returned may carry a sign, so the test is != 0, not > 0. The drawer
            // message gets the absolute value. A drawing and a capital put-in both need an open
            // drawer when they went through a till.
            var cashBack = CashMovementService.CashBackOf(m);
            var shiftId = cashBack != 0
                ? await DrawerAsync(actor, m.ShiftId, r.CounterId, Math.Abs(cashBack),
                    m.Number, drawing ? "taken out with" : "put in with", ct)
                : null;

            // The kind picks the source type used to find the original entry, the void source of
            // the reversal and the outbox event name, for example "owner_drawing.voided".
            var source = drawing ? "owner_drawing" : "owner_capital";
            var posted = await ReverseAsync(actor, source, m.Id,
                drawing ? OwnerDrawingVoidSource : OwnerCapitalVoidSource,
                m.Number, reason, shiftId, today, ct);

            m.Status = DocumentStatus.Voided;
            m.VoidedAtUtc = now;
            m.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            m.VoidedByName = actor.StaffName;
            m.VoidReason = reason;
            m.VoidShiftId = shiftId;

            audit.Record(actor, actor.TenantId, "owner_cash.void", "cash_movement", m.Id,
                new { status = "posted" },
                new { status = "voided", m.Number, source, m.Amount, cashBack, posted = posted?.Number },
                reason);

            await outbox.AddAsync(actor, source + ".voided", "cash_movement", m.Id,
                new
                {
                    m.Id,
                    m.Number,
                    m.Kind,
                    m.AccountCode,
                    m.Amount,
                    m.Tender,
                    m.BusinessDate,
                    VoidedAtUtc = now,
                    Reason = reason,
                    CashPaid = cashBack,
                    m.VoidedByName,
                    m.VoidedBy,
                    m.VoidShiftId,
                    r.CommandId,
                },
                ct);

            guard.Record(actor, r.CommandId, "owner_cash.void", hash, "cash_movement", m.Id);
            return m.Id;
        }, ct);

        // The movement is read back the same way as an expense.
        return (await cash.ListAsync(actor, null, null, ct, recordedId)).Single();
    }

    /// <summary>
    /// Returns the trimmed reason. For null, empty or whitespace-only input it throws with the
    /// given code, and puts the hint under "reason" in the details.
    /// </summary>
    private static string Reason(string? reason, string code, string message,
        string hint)
    {
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return reason.Trim();
        }

        throw new DomainException(code, message,
            new Dictionary<string, object?> { ["reason"] = hint });
    }

    /// <summary>
    /// Compares business dates only. A document of the 3rd voided on the 4th throws, with both
    /// dates in the details and the date written as dd-MM-yyyy in the message.
    /// </summary>
    private static void SameDay(DateOnly date, DateOnly today, string number, string code,
        string instead)
    {
        if (date != today)
        {
            throw new DomainException(code,
                $"Only today's documents can be voided; {number} is of {date:dd-MM-yyyy}. {instead}",
                new Dictionary<string, object?> { ["businessDate"] = date, ["today"] = today });
        }
    }

    /// <summary>Why a bill's supplier cannot be changed, or null.</summary>
    private static string? ChangeRefusal(PurchaseReceipt receipt, Supplier to)
    {
        // The order link is checked first, so a bill that was both received against an order and
        // paid from an advance gets the order message.
        if (receipt.PurchaseOrderId.HasValue)
        {
            return $"{receipt.Number} was received against {receipt.SupplierName}'s purchase order."
                   + $" Void it (while its goods are untouched) and enter it again for {to.Name}.";
        }

        if (receipt.PaidWith.GetValueOrDefault() == Tender.Advance)
        {
            return $"{receipt.Number} was paid from the advance {receipt.SupplierName} holds."
                   + $" Void it (while its goods are untouched) and enter it again for {to.Name}.";
        }

        return null;
    }

    /// <summary>
    /// The shift a cash refund of a voided document is taken through: the
    /// shift it was paid in while that is still open, or failing that the
    /// one open on the given counter.  Without an open drawer the void is
    /// refused.
    /// </summary>
    private async Task<Guid?> DrawerAsync(Actor actor, Guid? ownShift,
        Guid? counterId, decimal cashBack, string number, string verb,
        CancellationToken ct)
    {
        // Prefers the shift the document was paid in, and only while that shift is still open.
        Guid? found = null;
        if (ownShift is { } shift)
        {
            found = await db.Shifts.AsNoTracking()
                .Where(s => s.Id == shift && s.Status == ShiftStatus.Open)
                .Select(s => (Guid?)s.Id).SingleOrDefaultAsync(ct);
        }

        // Falls back to the open shift on the given counter, within the actor's branch. When no
        // counter id is given, there is no fallback.
        if (found is null && counterId is { } counter)
        {
            found = await db.Shifts.AsNoTracking()
                .Where(s => s.CounterId == counter && s.BranchId == actor.BranchId
                            && s.Status == ShiftStatus.Open)
                .Select(s => (Guid?)s.Id).SingleOrDefaultAsync(ct);
        }

        // When neither lookup finds an open shift, the void is refused. The message states the
        // amount in rupees and what it was paid for.
        if (found is null)
        {
            throw new DomainException("shift.not_open",
                $"Rs {Money.Format(cashBack)} in cash {verb} {number} comes back into"
                + " a drawer, but that shift is closed. Open a shift on this counter"
                + " to take the cash into its drawer.");
        }

        return found;
    }

    /// <summary>
    /// Collects every shortfall and every moved-out item before throwing, so one error names all of
    /// them. Shortfalls are reported before moved-out items. When neither list has anything in it,
    /// nothing is thrown.
    /// </summary>
    private async Task CheckStillHereAsync(Actor actor,
        IReadOnlyList<InventoryMovement> moves,
        IReadOnlyDictionary<Guid, string> names, DateTime postedAtUtc,
        string number, string kind, string instead, CancellationToken ct,
        bool movedSince = true)
    {
        // Only incoming movements are grouped, by place, product and state. Two lines of the same
        // product at the same place are summed into one check.
        var groups = moves.Where(m => m.QtyBase > 0)
            .GroupBy(m => (m.LocationId, m.ProductId, m.State)).ToList();
        var ownIds = moves.Select(m => m.Id).ToList();
        var shortfalls = new List<string>();
        var movedItems = new List<string>();

        foreach (var g in groups)
        {
            // Example: lines of 6 and 4 units give qty 10. With a balance of 7, the shortfall
            // reads "'Soap' (7 of 10 left)". Math.Max shows a negative balance as 0.
            var qty = g.Sum(m => m.QtyBase);
            var balance = await stock.BalanceAsync(actor.TenantId, g.Key.LocationId,
                g.Key.ProductId, g.Key.State, ct);
            var item = $"'{names.GetValueOrDefault(g.Key.ProductId, "?")}'";

            if (balance.QtyBase < qty)
            {
                shortfalls.Add($"{item} ({Qty.Format(Math.Max(0m, balance.QtyBase))}"
                               + $" of {Qty.Format(qty)} left)");
                // An item that is already short is not checked again for stock moved out.
                continue;
            }

            // Stock of the item that went out after the document was posted
            // left at a cost that included it.
            var movedOut = movedSince && await db.InventoryMovements.AsNoTracking()
                .AnyAsync(m => m.LocationId == g.Key.LocationId
                               && m.ProductId == g.Key.ProductId
                               && (int)m.State == (int)g.Key.State
                               && m.QtyBase < 0
                               && m.OccurredAtUtc > postedAtUtc
                               && !ownIds.Contains(m.Id), ct);

            // movedOut is true when an outgoing movement of the same place, product and state
            // happened after the document was posted and is not one of the document's own
            // movements. The document's own removals, such as an adjustment's, therefore do not
            // count. The states are compared as ints.
            if (movedOut)
            {
                movedItems.Add(item);
            }
        }

        // Chooses the wording: goods "the bill brought in" for both purchase kinds, and goods "it
        // added" for anything else.
        var gone = kind switch
        {
            "purchase" or "purchase_change" => "the bill brought in",
            _ => "it added",
        };
        // Builds the error code prefix: "purchase" gives "purchase.void", "adjustment" gives
        // "adjustment.void", and "purchase_change" gives "purchase.change_supplier".
        // "_stock_short" or "_stock_moved" is appended to it.
        var changed = kind == "purchase_change"
            ? "purchase.change_supplier"
            : kind + ".void";
        var acted = kind == "purchase_change" ? "changed" : "voided";

        if (shortfalls.Count > 0)
        {
            throw new DomainException(changed + "_stock_short",
                $"{number} cannot be {acted}: not all the goods {gone} are"
                + " still here: " + string.Join("; ", shortfalls) + ". " + instead,
                new Dictionary<string, object?> { ["items"] = shortfalls });
        }

        if (movedItems.Count > 0)
        {
            throw new DomainException(changed + "_stock_moved",
                $"{number} cannot be {acted}: stock of {Join(movedItems)} went out"
                + " (sold, moved, sent back or adjusted) after it was posted, at a"
                + $" cost that included it. {instead}",
                new Dictionary<string, object?> { ["items"] = movedItems });
        }
    }

    /// <summary>"A, B and C", or one item on its own.</summary>
    private static string Join(IReadOnlyList<string> items) => items.Count == 1
        ? items[0]
        : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];

    /// <summary>
    /// Posts the exact opposite of a document's journal entry: every debit
    /// comes out as the same account's credit with the same party and
    /// tender, and the other way round.
    /// </summary>
    private async Task<JournalEntry?> ReverseAsync(Actor actor, string sourceType,
        Guid sourceId, string voidSource, string number, string reason,
        Guid? drawer, DateOnly today, CancellationToken ct,
        Guid? supplier = null)
    {
        // Finds the document's one original entry by source type and id, leaving out reversals.
        var original = await db.JournalEntries.AsNoTracking()
            .Include(e => e.Lines)
            .SingleOrDefaultAsync(e => e.SourceType == sourceType
                                       && e.SourceId == sourceId
                                       && e.ReversalOfId == null, ct);

        // When there is nothing to reverse, no entry is posted and null is returned. The callers
        // report posted?.Number.
        if (original is null || original.Lines.Count == 0)
        {
            return null;
        }

        var draft = new JournalDraft();
        // Lines are mirrored in their original order. Cash lines on account 1000 that went through
        // a shift move to the void's drawer. Account-2000 supplier lines move to the given
        // supplier, if one is given.
        foreach (var l in original.Lines.OrderBy(l => l.LineNo))
        {
            // Cash that went through a drawer comes back through the drawer
            // of the void.
            var drawerId = l.AccountCode == "1000" && l.ShiftId.HasValue ? drawer : l.ShiftId;
            // With a supplier given, the supplier's payable lands on it.
            var party = (supplier.HasValue && l.PartyType == PartyType.Supplier
                         && l.AccountCode == "2000")
                ? supplier.Value
                : l.PartyId;
            // Debit and credit are swapped on every line. Example: a credit of 500 to 1000 comes
            // back as a debit of 500 to 1000, with the same party type and tender, so the reversal
            // cancels the original exactly.
            draft.Debit(l.AccountCode, l.Credit, l.PartyType, party, drawerId, l.Tender)
                .Credit(l.AccountCode, l.Debit, l.PartyType, party, drawerId, l.Tender);
        }

        // The reversal is posted on today's business date. Its number is the document number with
        // "-V" added, and its description carries the reason.
        var entry = await journal.PostAsync(actor, today, voidSource, sourceId,
            number + "-V", "Void " + number + ": " + reason, draft, ct);

        // Links the reversal to the original. Setting ReversalOfId keeps it out of the
        // original-entry lookup above.
        entry.ReversalOfId = original.Id;

        return entry;
    }
}
