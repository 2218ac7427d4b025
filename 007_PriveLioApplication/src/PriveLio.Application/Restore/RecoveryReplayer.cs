using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Settings;
using PriveLio.Application.Posting;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

/// <summary>
/// Recovery replay: the same handlers as ordinary sync, except that nothing
/// recovered is sent to FBR by itself. A bill the old PC may already have sent
/// to FBR must not be sent again - the register would hold a duplicate.
/// </summary>
public sealed partial class RecoveryReplayer
{
    private static (string? Number, DateOnly? Date, string Text) Describe(SyncEventDto e)
    {
        string? number = null, total = null;
        DateOnly? date = null;
        try
        {
            using var doc = JsonDocument.Parse(e.PayloadJson);
            var p = doc.RootElement;
            if (p.ValueKind == JsonValueKind.Object)
            {
                number = Str(p, "number") ?? Str(p, "receiptNumber");
                var bd = Str(p, "businessDate");
                date = bd is not null && DateOnly.TryParse(bd, CultureInfo.InvariantCulture, out var d) ? d : null;
                total = Str(p, "total") ?? Str(p, "amount");
            }
        }
        catch (JsonException) { }

        var what = Words(e.EventType);
        return (number, date, string.Join(", ",
            new[] { number is null ? what : $"{what} {number}", total is null ? null : $"Rs {total}" }
                .Where(x => x is not null)));
    }

    /// <summary>The event in the words the people in the store use.</summary>
    public static string Words(string eventType) => eventType switch
    {
        "sale.posted" => "Bill",
        "sale.voided" => "Bill voided",
        "sale_return.posted" => "Return",
        "purchase_receipt.posted" => "Purchase",
        "purchase_receipt.voided" => "Purchase voided",
        "supplier_return.posted" => "Return to supplier",
        "supplier_credit.posted" => "Supplier's credit note",
        "purchase_later_charge.posted" => "Charge added to a purchase",
        "purchase_later_charge.voided" => "Charge added to a purchase, voided",
        "purchase_order.created" => "Purchase order",
        "purchase_order.closed" => "Purchase order closed",
        "stock_adjustment.posted" => "Stock adjustment",
        "stock_adjustment.voided" => "Stock adjustment voided",
        "stock_count.posted" => "Stock count",
        "stock_transfer.posted" => "Stock moved between places",
        "branch_transfer.dispatched" => "Transfer sent",
        "branch_transfer.received" => "Transfer received",
        "customer.upserted" => "Customer",
        "supplier.upserted" => "Supplier",
        "customer_order.created" => "Customer order",
        "customer_order.updated" => "Customer order changed",
        "customer_receipt.posted" => "Payment received",
        "supplier_payment.posted" => "Payment to supplier",
        "customer_deposit.posted" => "Advance received",
        "advance_refund.posted" => "Advance given back",
        "supplier_advance.posted" => "Advance paid to supplier",
        "supplier_advance_refund.posted" => "Advance returned by supplier",
        "expense.posted" => "Expense",
        "expense.voided" => "Expense voided",
        "bank_deposit.posted" => "Cash to bank",
        "bank_withdrawal.posted" => "Cash from bank",
        "money_transfer.posted" => "Money moved between accounts",
        "owner_drawing.posted" => "Owner took cash",
        "owner_capital.posted" => "Owner put in cash",
        "owner_drawing.voided" => "Owner took cash, voided",
        "owner_capital.voided" => "Owner put in cash, voided",
        "supplier_return.voided" => "Return to supplier voided",
        "purchase_receipt.supplier_changed" => "Purchase moved to another supplier",
        "money_opening.posted" => "Account opening balance",
        "party_opening.posted" => "Opening balance",
        "late_charge.posted" => "Late payment charge",
        "late_charge.voided" => "Late payment charge voided",
        "shift.opened" => "Shift opened",
        "shift.closed" => "Shift closed",
        "product.upserted" => "Item",
        "store.settings_snapshot" => "Settings",
        "gateway_settlement.posted" => "Gateway settlement",
        "gateway_settlement.reversed" => "Gateway settlement reversed",
        _ => eventType,   // never hide something just because it is new
    };

    private static string Cut(string text, int max) =>
        text is null || text.Length <= max ? text ?? string.Empty : text[..(max - 1)] + "…";

    /// <summary>An honest close on a pending document: it was not sent, and has now been recovered.</summary>
    public const string FiscalRecoveredMessage =
        "Recovered from PriveLio Cloud after a restore: the old store PC may have sent this to FBR, so it is not sent by itself. Check FBR's records, then say whether FBR has it (Sync & FBR).";

    /// <summary>
    /// A pending FBR document stands there forever and the bill nags at the store
    /// to send it. After a restore nothing is going to send it: the old register may
    /// have, and this one will not retry. Mark it unknown, loudly, so whoever
    /// opens Sync & FBR sees exactly what to go and check.
    /// </summary>
    private async Task FiscalToCheckAsync(CancellationToken ct)
    {
        foreach (var doc in _db.FiscalDocuments.Local.Where(d =>
            _db.ChangeTracker.Entries<FiscalDocument>().Any(x => x.Entity == d && x.State == Microsoft.EntityFrameworkCore.EntityState.Added)).ToList())
        {
            if (doc.Status is not (FiscalStatus.Pending or FiscalStatus.Retrying))
                continue;
            doc.Attempts += 1;
            doc.Status = FiscalStatus.UnknownOutcome;
            doc.LastMessage = FiscalRecoveredMessage;
            doc.NextAttemptAtUtc = null;
            doc.UpdatedAtUtc = _clock.UtcNow;
            _db.FiscalAttempts.Add(new FiscalAttempt
            {
                Id = Ids.New(), DocumentId = doc.Id, AttemptNo = doc.Attempts, Kind = "restore",
                StartedAtUtc = _clock.UtcNow, FinishedAtUtc = _clock.UtcNow, Outcome = "unknown",
                Message = FiscalRecoveredMessage,
            });
            if (doc.Kind == FiscalDocumentKind.Sale && doc.SaleId is { } saleId)
            {
                var sale = _db.Sales.Local.FirstOrDefault(s => s.Id == saleId)
                           ?? await _db.Sales.SingleAsync(s => s.Id == saleId, ct);
                sale.FiscalStatus = FiscalStatus.UnknownOutcome;
            }
        }
    }

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Numbering _numbering;
    private readonly StockLedger _stock;
    private readonly JournalPoster _journal;
    private readonly IClock _clock;
    private readonly FiscalService _fiscal;
    private readonly MoneyAccountService _moneyAccounts;
    private readonly IProductSearch _search;

    public RecoveryReplayer(IStoreDb db, UnitOfWork uow, Numbering numbering, StockLedger stock, JournalPoster journal, IClock clock, FiscalService fiscal, MoneyAccountService moneyAccounts, IProductSearch search)
    {
        _db = db;
        _uow = uow;
        _numbering = numbering;
        _stock = stock;
        _journal = journal;
        _clock = clock;
        _fiscal = fiscal;
        _moneyAccounts = moneyAccounts;
        _search = search;
    }

    /// <summary>
    /// Puts one recorded event back on this PC in its own transaction. One that cannot be put back is listed
    /// for a person with the reason, and the recovery mark moves past it either way.
    /// </summary>
    public async Task<bool> RecoverAsync(Actor owner, SyncEventDto e, CancellationToken ct)
    {
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        string problem;
        try
        {
            return await _uow.WriteAsync(async () =>
            {
                Begin(e);
                try
                {
                    using var doc = JsonDocument.Parse(e.PayloadJson);
                    var p = doc.RootElement;
                    // A payload that is not an object does not map onto its own type.
                    if (p.ValueKind != JsonValueKind.Object)
                        throw new NotRecoveredException("Its record could not be read.");
                    await ReplayAsync(owner, e, p, ct);
                    await FiscalToCheckAsync(ct);
                    Keep(e, settings);
                    var record = await _db.StoreSettings.SingleAsync(ct);
                    record.RecoveredThroughSequence = Math.Max(record.RecoveredThroughSequence, e.Sequence);
                    record.RecoveryApplied++;
                    return true;
                }
                finally { End(); }
            }, ct);
        }
        catch (Exception ex) when (ex is NotRecoveredException or DomainException or JsonException or KeyNotFoundException or FormatException)
        {
            problem = ex.Message;
        }

        _db.ChangeTracker.Clear();
        var (number, businessDate, summary) = Describe(e);
        await _uow.WriteAsync(async () =>
        {
            // This store's own record stays acknowledged in its outbox, so it is never sent again.
            if (e.DeviceId == settings.StoreHostDeviceId) Keep(e, settings);
            _db.RecoveryItems.Add(new RecoveryItem
            {
                Id = Ids.New(), EventId = e.EventId, Sequence = e.Sequence, EventType = e.EventType,
                Number = number, BusinessDate = businessDate, OccurredAtUtc = e.OccurredAtUtc,
                Summary = Cut(summary, 300), Reason = Cut(problem, 600), ListedAtUtc = _clock.UtcNow,
            });
            var record = await _db.StoreSettings.SingleAsync(ct);
            record.RecoveredThroughSequence = Math.Max(record.RecoveredThroughSequence, e.Sequence);
            record.RecoveryListed++;
            return true;
        }, ct);
        return false;
    }

    /// <summary>Moves the recovery mark past this event, and counts it if it was applied.</summary>
    private async Task AdvanceAsync(SyncEventDto e, bool applied, CancellationToken ct)
    {
        await _uow.WriteAsync(async () =>
        {
            var settings = await _db.StoreSettings.SingleAsync(ct);
            settings.RecoveredThroughSequence = Math.Max(settings.RecoveredThroughSequence, e.Sequence);
            if (applied) settings.RecoveryApplied++;
            return true;
        }, ct);
    }

    /// <summary>Keeps the recovered event in the outbox as already acknowledged, so it is never sent again.</summary>
    private void Keep(SyncEventDto e, StoreSettings settings)
    {
        _db.OutboxEvents.Add(new OutboxEvent
        {
            Id = e.EventId, TenantId = e.TenantId, BranchId = e.BranchId, DeviceId = e.DeviceId,
            Sequence = e.Sequence, EventType = e.EventType, SchemaVersion = e.SchemaVersion,
            AggregateType = e.AggregateType, AggregateId = e.AggregateId, AggregateVersion = e.AggregateVersion,
            AuthorityEpoch = e.AuthorityEpoch, CorrelationId = e.CorrelationId, PayloadJson = e.PayloadJson,
            PayloadHash = e.PayloadHash.ToLowerInvariant(), OccurredAtUtc = e.OccurredAtUtc,
            Status = OutboxStatus.Acknowledged, AcknowledgedAtUtc = _clock.UtcNow, RecoveredAtUtc = _clock.UtcNow,
        });
    }

    // Stock and journal entries are dated when the event happened, not when it is replayed.
    private void Begin(SyncEventDto e)
    {
        _numbering.AllowWhileRestoreUnfinished = true;
        _stock.At = DateTime.SpecifyKind(e.OccurredAtUtc, DateTimeKind.Utc);
        _journal.At = _stock.At;
    }

    private void End()
    {
        _stock.At = null;
        _journal.At = null;
    }

    /// <summary>
    /// Customers reach this store by event, not by copy, and so do their changes
    /// to credit.
    /// </summary>
    private async Task CustomerAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var version = Payload.Int(p, "version", e.AggregateVersion);
        var customer = await _db.Customers.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (customer is not null && customer.Version >= version) return;

        if (customer is null)
        {
            customer = new Customer { Id = id, TenantId = owner.TenantId, CreatedAtUtc = e.OccurredAtUtc };
            _db.Customers.Add(customer);
        }

        // Only what the payload carries: a field it does not carry is left as it is
        // rather than written back empty.
        customer.Name = Payload.Str(p, "name");
        customer.Version = version;
        if (Payload.Has(p, "code")) customer.Code = Payload.StrOrNull(p, "code");

        if (Payload.StrOrNull(p, "kind") is { } kind
            && Enum.TryParse<CustomerKind>(kind.Replace("_", "", StringComparison.Ordinal), true, out var parsed))
            customer.Kind = parsed;
        if (Payload.StrOrNull(p, "priceTier") is { } tier)
            customer.PriceTier = tier == "wholesale" ? PriceTier.Wholesale : PriceTier.Retail;
        if (Payload.Has(p, "creditLimit") || Payload.Has(p, "creditDays") || Payload.Has(p, "isActive"))
        {
            customer.CreditLimit = Payload.DecOrNull(p, "creditLimit");
            customer.CreditDays = Payload.Has(p, "creditDays") ? Payload.Int(p, "creditDays", 0) : null;
            customer.IsActive = Payload.Bool(p, "isActive", true);
        }

        if (Payload.GuidOrNull(p, "groupId") is { } groupId && await _db.CustomerGroups.AnyAsync(g => g.Id == groupId, ct))
            customer.GroupId = groupId;
        if (Payload.GuidOrNull(p, "priceListId") is { } listId && await _db.PriceLists.AnyAsync(l => l.Id == listId, ct))
            customer.PriceListId = listId;
    }

    private async Task SupplierAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var version = Payload.Int(p, "version", e.AggregateVersion);
        var supplier = await _db.Suppliers.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (supplier is not null && supplier.Version >= version) return;

        if (supplier is null)
        {
            supplier = new Supplier { Id = id, TenantId = owner.TenantId, CreatedAtUtc = e.OccurredAtUtc };
            _db.Suppliers.Add(supplier);
        }

        supplier.Name = Payload.Str(p, "name");
        supplier.Version = version;
        // Only what the payload carries, as with customers above.
        if (Payload.Has(p, "creditDays") || Payload.Has(p, "returnWindowDays") || Payload.Has(p, "isActive"))
        {
            supplier.CreditDays = Payload.Has(p, "creditDays") ? Payload.Int(p, "creditDays", 0) : null;
            supplier.ReturnWindowDays = Payload.Has(p, "returnWindowDays") ? Payload.Int(p, "returnWindowDays", 0) : null;
            supplier.IsActive = Payload.Bool(p, "isActive", true);
        }
    }

    // A shift belongs to a counter, so recovery must find the counter
    // before it can restore the shift.
    private async Task ShiftOpenedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        if (await _db.Shifts.AnyAsync(x => x.Id == id, ct)) return;

        var counterId = Payload.Get<Guid>(p, "counterId");
        var counter = await _db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == counterId, ct)
            ?? throw new NotRecoveredException("Its counter was added on the old store PC after the backup and is not on this PC. Add the counter, then record the shift's bills by hand.");

        // A counter has one open shift at a time; one still open here must be
        // closed by hand first.
        var already = await _db.Shifts.AsNoTracking().FirstOrDefaultAsync(x => x.CounterId == counterId && x.Status == ShiftStatus.Open, ct);
        if (already is not null)
            throw new NotRecoveredException(counter.Name + " still has shift " + already.Number + " open on this PC, which the old PC had closed: close it, then recover again.");

        var staff = await ActorAsync(owner, e, p, ct);
        var opened = Payload.Time(p, "openedAtUtc");
        _db.Shifts.Add(new Shift
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, CounterId = counterId,
            StaffId = staff.StaffId, Number = Payload.Str(p, "number"),
            // Which day the money landed on - the day, not the moment it happened;
            // when the payload does not carry it, derive it from the opening time.
            BusinessDate = Payload.DateOrNull(p, "businessDate") ?? _clock.BusinessDate(opened),
            OpenedAtUtc = opened, OpeningFloat = Payload.Dec(p, "openingFloat", 0m),
        });
    }

    private async Task ShiftClosedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var shift = await _db.Shifts.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotRecoveredException("Its shift is not on this PC (it was opened on a counter this PC does not have).");
        if (shift.Status == ShiftStatus.Closed) return;

        // The staff who closed the shift, not the one who opened it.
        var closer = await ActorAsync(owner, e, p, ct, staffIdField: "closedBy", staffNameField: "closedByName");
        var when = Payload.Time(p, "closedAtUtc");
        shift.Status = ShiftStatus.Closed;
        shift.ClosedAtUtc = when;
        shift.ClosedBy = closer.StaffId == Guid.Empty ? (Guid?)null : closer.StaffId;
        shift.CountedCash = Payload.DecOrNull(p, "countedCash");
        shift.ExpectedCash = Payload.DecOrNull(p, "expectedCash");
        shift.Variance = Payload.DecOrNull(p, "variance");
        shift.Notes = Payload.StrOrNull(p, "notes");

        // The short or over is posted to the books, so the ledger's cash
        // matches the drawer.
        if (shift.Variance is { } variance && variance != 0)
        {
            var entry = variance < 0
                ? new JournalDraft().Debit("5900", -variance).Credit("1000", -variance)
                : new JournalDraft().Debit("1000", variance).Credit("5900", variance);
            await _journal.PostAsync(closer,
                Payload.DateOrNull(p, "businessDate") ?? _clock.BusinessDate(when),
                "shift_close", shift.Id, shift.Number,
                "Cash " + (variance < 0 ? "short" : "over") + " on " + shift.Number,
                entry, ct);
        }
    }

    /// <summary>
    /// Who did it: the staff named in the payload when this PC knows them,
    /// otherwise the owner under the name the payload gives.
    /// </summary>
    private async Task<Actor> ActorAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct,
        string staffIdField = "staffId", string staffNameField = "staffName")
    {
        var staffId = Payload.GuidOrNull(p, staffIdField);
        var name = Payload.StrOrNull(p, staffNameField);
        if (staffId is { } id)
        {
            var known = await _db.Staff.AsNoTracking()
                .Where(s => s.Id == id)
                .Select(s => s.DisplayName)
                .SingleOrDefaultAsync(ct);
            if (known is not null)
                return owner with { StaffId = id, StaffName = name ?? known, DeviceName = "recovery", CorrelationId = e.CorrelationId };
        }

        return owner with { StaffName = name ?? owner.StaffName, DeviceName = "recovery", CorrelationId = e.CorrelationId };
    }
}
