using System.Text.Json;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Held bills, the cart a cashier parks while another customer is being served. It is not
/// stock and not a sale: it holds nothing and reserves nothing.
///
/// A till that is finishing a bill stamps itself and its staff on it for
/// <see cref="ClaimLifetime"/> from its last refresh (<see cref="ClaimAsync"/>), and every other
/// till is refused the bill (<c>held_bill.in_use</c>, with the till and the person who took it)
/// until the stamp lapses or the till lets go (<see cref="ReleaseAsync"/>).
///
/// Where a bill may be finished is a policy the shop sets (<see cref="HeldBillSettingsDto"/>):
/// either any counter, or only the counter it was held at. The shop may also have stale bills
/// discarded after a number of hours (<see cref="ExpireAsync"/>), or settled when a counter
/// closes (<see cref="UnsettledAsync"/>).
/// </summary>
public sealed class HeldBillService(
    IStoreDb db,
    UnitOfWork uow,
    Audit audit,
    IClock clock,
    SaleService sales,
    ApprovalService approvals)
{
    /// <summary>
    /// How long a taken bill is safe from another till after the taking till last refreshed
    /// its claim. The stamp is taken off the moment the till lets go (a sale, a discard, moving
    /// it, holding it again or releasing it); when the last refresh cannot arrive, it lapses
    /// after this and the bill can be taken again.
    /// </summary>
    public static readonly TimeSpan ClaimLifetime = TimeSpan.FromMinutes(5);

    public const int NoteMax = 80;
    public const int ReasonMax = 200;
    public const int LinesMax = 500;

    /// <summary>The open held bills this counter may take up, oldest first, with how many of
    /// them are held at this counter itself.</summary>
    public async Task<HeldBillListDto> ListAsync(Actor actor, Guid counterId, CancellationToken ct)
    {
        actor.Require("sale.post");
        await ExpireAsync(ct);
        var rules = await RulesAsync(ct);
        var counters = await CountersAsync(actor, ct);
        if (!counters.TryGetValue(counterId, out var counter) || !counter.IsActive)
            throw new NotFoundException(nameof(Counter), counterId);
        var open = await db.HeldBills.AsNoTracking()
            .Where(h => h.BranchId == actor.BranchId && h.Status == "open")
            .ToListAsync(ct);
        var now = clock.UtcNow;
        // The till list shows every open bill of the branch on a shop that lets any counter
        // finish any bill, and only this counter's own otherwise.
        var visible = rules.AnyCounterFinishes
            ? open
            : open.Where(h => h.CounterId == counterId).ToList();
        return new HeldBillListDto(
            visible.OrderBy(h => h.HeldAtUtc).Select(
                h => Dto(h, counters, actor, now, rules, fullPhone: false)).ToList(),
            // The gauge is the till's OWN bills, which is what "on this counter" means.
            open.Count(h => h.CounterId == counterId),
            rules);
    }

    /// <summary>One held bill.</summary>
    public async Task<HeldBillDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // A cashier opens the bills the list shows them; a user with the reports who works no
        // till may see them as well.
        actor.RequireAny("sale.post", "reports.view");
        var h = await db.HeldBills.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.BranchId == actor.BranchId, ct)
            ?? throw new NotFoundException(nameof(HeldBill), id);
        var counters = await CountersAsync(actor, ct);
        var now = clock.UtcNow;
        var rules = await RulesAsync(ct);
        return Dto(h, counters, actor, now, rules, fullPhone: false);
    }

    /// <summary>
    /// Holds a bill, or holds it again: parks the customer's priced cart under the bill's id at
    /// the sending counter.
    /// </summary>
    public async Task<HeldBillDto> HoldAsync(
        Actor actor, HoldBillRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var problems = new Dictionary<string, object?>();
        if (r.Id == Guid.Empty) problems["id"] = "Send the bill's ID.";
        if (r.Lines is not { Count: > 0 }) problems["lines"] = "A held bill has at least one item.";
        else if (r.Lines.Count > LinesMax)
            problems["lines"] = $"A held bill has at most {LinesMax} lines.";
        else
            for (var i = 0; i < r.Lines.Count; i++)
            {
                var l = r.Lines[i];
                if (l.Qty <= 0 || Math.Round(l.Qty, 3) != l.Qty)
                    problems[$"lines[{i}].qty"] = "A quantity above 0, with at most 3 decimals.";
                if (l.DiscountPercent is < 0 or > 100 || Math.Round(l.DiscountPercent ?? 0, 2) != (l.DiscountPercent ?? 0))
                    problems[$"lines[{i}].discountPercent"] = "A discount from 0 to 100 %, with at most 2 decimals.";
            }
        var note = CleanNote(r.Note, out var noteProblem);
        if (noteProblem != null) problems["note"] = noteProblem;
        var buyerNameProblem = Contracts.V1.WalkInBuyer.NameProblem(r.BuyerName);
        if (buyerNameProblem != null) problems["buyerName"] = buyerNameProblem;
        var phone = Contracts.V1.WalkInBuyer.NormalizePhone(r.BuyerPhone);
        if (phone == null && !string.IsNullOrWhiteSpace(r.BuyerPhone) && !r.HeldOffline)
            problems["buyerPhone"] = "Enter a Pakistani mobile number, e.g. 0300-1234567.";
        if (problems.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", problems);

        await ExpireAsync(ct); // so a stale bill never reads as "too many"
        var rules = await RulesAsync(ct);
        var counters = await CountersAsync(actor, ct);
        if (!counters.TryGetValue(r.CounterId, out var counter)
            || (!counter.IsActive && !r.HeldOffline))
            throw new NotFoundException(nameof(Counter), r.CounterId);
        var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Units)
            .Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        foreach (var l in r.Lines)
        {
            var p = products.GetValueOrDefault(l.ProductId) ?? throw new NotFoundException(nameof(Product), l.ProductId);
            if (p.Units.All(u => u.Id != l.UnitId))
                throw new DomainException("uom.unknown", $"That unit does not belong to '{p.DisplayName}'.");
        }

        string? customerName = null;
        if (r.CustomerId is { } customerId)
            customerName = await db.Customers.AsNoTracking()
                .Where(c => c.Id == customerId && c.TenantId == actor.TenantId).Select(c => c.Name)
                .SingleOrDefaultAsync(ct)
                ?? throw new NotFoundException("Customer", customerId);
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // The cart is priced through the same calculator the shop uses to quote a sale.
        var value = await PriceAsync(actor, r, counter, ct);
        var now = clock.UtcNow;

        await uow.WriteAsync(async () =>
        {
            var existing = await db.HeldBills
                .SingleOrDefaultAsync(h => h.Id == r.Id && h.BranchId == actor.BranchId, ct);
            if (existing is not null && existing.Status != "open")
                throw Closed(existing, counters);
            if (existing is not null && LiveClaim(existing, now)
                && existing.ClaimCounterId != r.CounterId)
                throw InUse(existing, counters, now);

            if ((existing is null || existing.CounterId != r.CounterId)
                && !r.HeldOffline
                && rules.MaxPerCounter is { } max
                && await db.HeldBills.CountAsync(
                    h => h.CounterId == r.CounterId && h.Status == "open" && h.Id != r.Id, ct) >= max)
                throw new DomainException(
                    "held_bill.limit_reached",
                    $"{counter.Name} already has {max} held "
                        + $"{(max == 1 ? "bill" : "bills")}, the most this shop allows "
                        + "(Settings › Sales › Held bills). Finish or discard one first.",
                    new Dictionary<string, object?> { ["max"] = max, ["counterId"] = counter.Id });
            if (note == null && rules.NoteIsRequired && !r.HeldOffline)
                throw new DomainException(
                    "held_bill.note_required",
                    "This shop needs a name or note on every held bill, e.g. Aslam bhai, blue shirt.",
                    new Dictionary<string, object?>
                        { ["note"] = "Type a name or note, e.g. Aslam bhai, blue shirt." });
            var h = existing ?? new HeldBill
            {
                Id = r.Id, TenantId = actor.TenantId, BranchId = actor.BranchId,
                FirstHeldAtUtc = r.HeldOffline && r.HeldAtUtc is { } sent && sent < now
                    ? sent
                    : now,
            };
            h.CounterId = counter.Id;
            h.Note = note;
            h.CustomerId = r.CustomerId;
            h.CustomerName = customerName ?? ShopSettingsService.WalkInOf(settings).Name;
            h.PriceTier = (PriceTier?)r.PriceTier;
            h.BuyerName = r.CustomerId is null ? Contracts.V1.WalkInBuyer.CleanName(r.BuyerName) : null;
            h.BuyerPhone = r.CustomerId is null ? phone : null;
            h.LinesJson = JsonSerializer.Serialize(r.Lines.Select((l, i) =>
            {
                var p = products[l.ProductId];
                var unit = p.Units.Single(u => u.Id == l.UnitId);
                return new HeldBillLineDto(l.ProductId, l.UnitId, p.Sku, p.DisplayName, unit.Code,
                    l.Qty, l.DiscountPercent is > 0 ? l.DiscountPercent : null, l.Measure,
                    value.lines[i].Product, value.lines[i].Line);
            }).ToList(), ApiJson.Options);
            h.LineCount = r.Lines.Count;
            h.Value = value.total;
            h.HeldByStaffId = actor.StaffId;
            h.HeldByName = actor.StaffName;
            h.HeldAtUtc = r.HeldOffline && r.HeldAtUtc is { } sentAt && sentAt < now
                ? sentAt
                : now;
            // Held offline is a property of the bill and monotonic: once a bill was held
            // offline it stays so, whichever till holds it again.
            h.HeldOffline = r.HeldOffline || existing?.HeldOffline == true;
            h.HandedOverAtUtc = r.HeldOffline ? now : existing?.HandedOverAtUtc;
            // A till that just put a bill down has let go of it: if it was holding it, another
            // till can have the bill now.
            ClearClaim(h);
            if (existing is null) db.HeldBills.Add(h);
            else h.Version++;
            return true;
        }, ct);

        var one = await db.HeldBills.AsNoTracking().SingleAsync(h => h.Id == r.Id, ct);
        return Dto(one, counters, actor, clock.UtcNow, rules, fullPhone: false);
    }

    /// <summary>
    /// (Re)stamps a bill's claim for this till and its staff, for <see cref="ClaimLifetime"/>
    /// from <c>now</c>: the "take it up here" heartbeat the till sends while it holds the bill.
    ///
    /// A shop that has a bill finished only at the counter it was held at refuses the claim
    /// from any other counter.
    /// </summary>
    public async Task<HeldBillDto> ClaimAsync(
        Actor actor, Guid id, ClaimHeldBillRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        await ExpireAsync(ct);
        var rules = await RulesAsync(ct);
        var counters = await CountersAsync(actor, ct);
        // A bill is taken up only at a counter still open.
        if (!counters.TryGetValue(r.CounterId, out var counter) || !counter.IsActive)
            throw new NotFoundException(nameof(Counter), r.CounterId);
        var now = clock.UtcNow;
        await uow.WriteAsync(async () =>
        {
            var h = await db.HeldBills.SingleOrDefaultAsync(
                x => x.Id == id && x.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException(nameof(HeldBill), id);
            // Only an open bill is still held; a closed one reads as what happened to it.
            if (h.Status != "open") throw Closed(h, counters);
            // The shop's own rule: a bill is finished at the counter it was held at.
            if (!rules.AnyCounterFinishes && h.CounterId != counter.Id)
            {
                var heldAt = counters.GetValueOrDefault(h.CounterId);
                throw new ConflictException(
                    "held_bill.other_counter",
                    $"This bill was held at {heldAt?.Name ?? "another counter"}: in this shop a held bill is finished at the counter it was held on (Settings › Sales › Held bills).",
                    new Dictionary<string, object?>
                    {
                        ["counterId"] = h.CounterId,
                        ["counterCode"] = heldAt?.Code,
                    });
            }
            // Another till, and a stamp still inside its window, is a person at a till and not
            // a stale page: two tills must not ring up the same bill at once.
            if (LiveClaim(h, now) && h.ClaimCounterId != counter.Id) throw InUse(h, counters, now);
            // The claim's start is when this till started holding the bill; every refresh
            // only moves when it was last seen.
            if (h.ClaimCounterId != counter.Id || !LiveClaim(h, now))
                h.ClaimedAtUtc = now;
            h.ClaimCounterId = counter.Id;
            h.ClaimStaffId = actor.StaffId;
            h.ClaimStaffName = actor.StaffName;
            h.ClaimSeenAtUtc = now;
            return true;
        }, ct);
        var one = await db.HeldBills.AsNoTracking().SingleAsync(h => h.Id == id, ct);
        return Dto(one, counters, actor, clock.UtcNow, rules, fullPhone: true);
    }

    /// <summary>
    /// Lets go of this till's claim on a held bill. A claim held by another till is left as it
    /// is, so releasing here never takes another till's bill off it.
    /// </summary>
    public async Task<HeldBillDto> ReleaseAsync(
        Actor actor, Guid id, ClaimHeldBillRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        await uow.WriteAsync(async () =>
        {
            var h = await db.HeldBills.SingleOrDefaultAsync(
                x => x.Id == id && x.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException(nameof(HeldBill), id);
            if (h.Status == "open" && h.ClaimCounterId == r.CounterId) ClearClaim(h);
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// A discard. A person closes the bill, and only by saying what happened in the request's
    /// reason. Discarding a bill someone else held needs the right to void a sale, or a
    /// manager's approval.
    /// </summary>
    public async Task<HeldBillDto> DiscardAsync(
        Actor actor, Guid id, DiscardHeldBillRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var reason = (r.Reason ?? string.Empty).Trim();
        if (reason.Length == 0 || reason.Length > ReasonMax
            || reason.Any(char.IsControl))
            throw new DomainException(
                "validation.failed",
                "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["reason"] = $"Say why it is discarded, in up to {ReasonMax} characters (e.g. customer left).",
                });
        var counters = await CountersAsync(actor, ct);
        var now = clock.UtcNow;
        await uow.WriteAsync(async () =>
        {
            var h = await db.HeldBills.SingleOrDefaultAsync(
                x => x.Id == id && x.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException(nameof(HeldBill), id);
            // Discarding what is already discarded, by the person who did it, with the same
            // words, is the till retrying a write whose answer it lost.
            if (h.Status == "discarded" && h.DiscardedByStaffId == actor.StaffId
                && h.DiscardReason == reason) return true;
            if (h.Status != "open") throw Closed(h, counters);
            if (LiveClaim(h, now) && h.ClaimCounterId != r.CounterId)
                throw InUse(h, counters, now);
            ApprovalUse? grant = null;
            // A cashier discards their own held bills; someone else's needs a manager, or a
            // manager's approval.
            if (h.HeldByStaffId != actor.StaffId)
            {
                grant = await approvals.UseAsync(actor, r.ApprovalId, "held_bill_discard",
                    ApprovalSubjects.HeldBillDiscard(h.Id, h.Version), ct);
                if (!(grant?.Actor ?? actor).Can("sale.void"))
                    throw new PermissionDeniedException(
                        "sale.void",
                        $"{h.HeldByName} held this bill: discarding someone else's held bill needs a manager (or their PIN approval).");
                grant?.Use("sale.void");
            }
            Discard(h, now, actor, reason,
                r.ClearedAtTill ? "cleared_at_till" : "by_hand",
                grant?.ApproverName);
            grant?.Complete("held_bill", h.Id);
            return true;
        }, ct);
        var one = await db.HeldBills.AsNoTracking().SingleAsync(h => h.Id == id, ct);
        return Dto(one, counters, actor, clock.UtcNow, await RulesAsync(ct), fullPhone: false);
    }

    /// <summary>
    /// Moves a held bill to another counter, when the shop lets any counter finish held bills.
    /// Same lines, never a sale: it is the same cart at a different counter.
    /// </summary>
    public async Task<HeldBillDto> MoveAsync(
        Actor actor, Guid id, MoveHeldBillRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var rules = await RulesAsync(ct);
        if (!rules.AnyCounterFinishes)
            throw new DomainException(
                "held_bill.move_not_allowed",
                "In this shop a held bill stays on the counter it was held on. The owner can let any counter finish held bills (Settings › Sales › Held bills).");
        var counters = await CountersAsync(actor, ct);
        if (!counters.TryGetValue(r.ToCounterId, out var target) || !target.IsActive)
            throw new NotFoundException(nameof(Counter), r.ToCounterId);
        var now = clock.UtcNow;
        await uow.WriteAsync(async () =>
        {
            var h = await db.HeldBills.SingleOrDefaultAsync(
                x => x.Id == id && x.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException(nameof(HeldBill), id);
            if (h.Status != "open") throw Closed(h, counters);
            // A bill a cashier is ringing up is not theirs to move out from under them.
            if (LiveClaim(h, now) && h.ClaimCounterId != target.Id) throw InUse(h, counters, now);
            // A bill already there moves nowhere: a retry is answered as if it had moved.
            if (h.CounterId == target.Id) return true;
            // The target counter's limit still counts, the same guard HoldAsync has.
            if (rules.MaxPerCounter is { } max && await db.HeldBills.CountAsync(
                    x => x.CounterId == target.Id && x.Status == "open", ct) >= max)
                throw new DomainException(
                    "held_bill.limit_reached",
                    $"{target.Name} already has {max} held "
                    + $"{(max == 1 ? "bill" : "bills")}, the most this shop allows. Choose another counter, or finish one there first.",
                    new Dictionary<string, object?> { ["max"] = max, ["counterId"] = target.Id });
            var from = h.CounterId;
            h.CounterId = target.Id;
            // The bill changes counter, so it is between claims: the new till re-takes it.
            ClearClaim(h);
            h.Version++;
            audit.Record(actor, actor.TenantId, "held_bill.move",
                "held_bill", h.Id,
                new { From = from, Code = counters.GetValueOrDefault(from)?.Code },
                new { To = target.Id, Code = target.Code, h.LineCount, h.Value },
                null);
            return true;
        }, ct);
        var one = await db.HeldBills.AsNoTracking().SingleAsync(h => h.Id == id, ct);
        return Dto(one, counters, actor, clock.UtcNow, rules, fullPhone: false);
    }

    /// <summary>The held bills discarded over a range of business days (the last 30 up to
    /// today by default), newest first, with who discarded them, when, at which counter and
    /// why, and their total value.</summary>
    public async Task<DiscardedHeldBillsDto> DiscardedAsync(
        Actor actor, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        actor.Require("reports.view");
        await ExpireAsync(ct); // so a stale bill is counted as discarded, not left "open"
        var businessToday = clock.BusinessDate(clock.UtcNow);
        var end = to ?? businessToday;
        var start = from ?? end.AddDays(-29);
        if (start > end) throw new DomainException(
            "validation.failed", "Please correct the highlighted fields.",
            new Dictionary<string, object?> { ["to"] = "The end is before the start." });
        var rows = await db.HeldBills.AsNoTracking()
            .Where(h => h.BranchId == actor.BranchId && h.Status == "discarded"
                && h.DiscardedOn >= start && h.DiscardedOn <= end)
            .ToListAsync(ct);
        var counters = await CountersAsync(actor, ct);
        var rules = await RulesAsync(ct);
        var now = clock.UtcNow;
        return new DiscardedHeldBillsDto(start, end,
            rows.OrderByDescending(h => h.ClosedAtUtc)
                .Select(h => Dto(h, counters, actor, now, rules, fullPhone: false)).ToList(),
            rows.Sum(h => h.Value ?? 0));
    }

    /// <summary>
    /// Discards the open bills held longer than the shop allows, when the shop's policy is to
    /// discard them after a number of hours. A bill a till is still finishing is left alone.
    /// Returns how many were discarded; a no-op under any other policy.
    /// </summary>
    public async Task<int> ExpireAsync(CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        var heldBills = settings == null ? null : ShopSettingsService.HeldBillsOf(settings);
        if (heldBills?.Policy is not "discard_after"
            || heldBills.DiscardAfterHours is not { } hours) return 0;
        var now = clock.UtcNow;
        var cutoff = now - TimeSpan.FromHours(hours);
        var open = await db.HeldBills.AsNoTracking()
            .Where(h => h.Status == "open")
            .ToListAsync(ct);
        var due = open.Where(h => h.HeldAtUtc <= cutoff && !LiveClaim(h, now)).Select(h => h.Id).ToList();
        if (due.Count == 0) return 0;
        // Checked again inside the write: a bill may have been sold, discarded or taken since.
        return await uow.WriteAsync(async () =>
        {
            var n = 0;
            foreach (var h in await db.HeldBills.Where(x => due.Contains(x.Id)).ToListAsync(ct))
            {
                if (h.Status == "open" && h.HeldAtUtc <= cutoff
                    && !LiveClaim(h, now))
                {
                    Discard(h, now, actor: null,
                        reason: $"Held longer than {hours} {(hours == 1 ? "hour" : "hours")} (the shop's rule)",
                        how: "automatic", approvedBy: null);
                    n++;
                }
            }
            return n;
        }, ct);
    }

    /// <summary>
    /// The open bills held at a counter that must be settled before it closes, when the shop's
    /// policy is to settle held bills at close. A bill another till is finishing is not this
    /// counter's to settle.
    /// </summary>
    public static async Task<IReadOnlyList<HeldBill>> UnsettledAsync(
        IStoreDb db, StoreSettings settings, Guid counterId, DateTime now, CancellationToken ct)
    {
        if (ShopSettingsService.HeldBillsOf(settings).Policy != "settle_at_close")
            return Array.Empty<HeldBill>();
        var open = await db.HeldBills.AsNoTracking()
            .Where(h => h.CounterId == counterId && h.Status == "open")
            .ToListAsync(ct);
        return open.Where(h => !LiveClaim(h, now) || h.ClaimCounterId == counterId).ToList();
    }

    /// <summary>
    /// Marks a held bill finished with the document that did it, in the caller's write, so the
    /// bill drops off the screens the moment the sale is recorded.
    ///
    /// Idempotent: the first document stays on the bill, and only an open bill changes status.
    /// </summary>
    public static async Task CloseAsync(
        IStoreDb db, Guid? heldBillId, Guid branchId, string status,
        Guid documentId, string number, DateTime now, CancellationToken ct)
    {
        if (heldBillId is not { } id) return;
        var h = await db.HeldBills.SingleOrDefaultAsync(x => x.Id == id && x.BranchId == branchId, ct);
        if (h is null) return;
        if (h.SaleId == null) { h.SaleId = documentId; h.SaleNumber = number; }
        if (h.Status == "open")
        {
            h.Status = status;
            h.ClosedAtUtc = now;
            ClearClaim(h);
            h.Version++;
        }
    }

    /// <summary>
    /// Whether a till is taking this bill at <paramref name="now"/>: it has a claim, and the
    /// claim was refreshed within <see cref="ClaimLifetime"/>.
    /// </summary>
    public static bool LiveClaim(HeldBill h, DateTime now) =>
        h.ClaimCounterId is not null && h.ClaimSeenAtUtc is { } seen && seen + ClaimLifetime > now;

    /// <summary>Closes a bill as discarded, recording who discarded it, why, how and on whose
    /// approval.</summary>
    private void Discard(
        HeldBill h, DateTime now, Actor? actor, string reason,
        string how, string? approvedBy)
    {
        h.Status = "discarded";
        h.ClosedAtUtc = now;
        h.DiscardedOn = clock.BusinessDate(now);
        h.DiscardedByStaffId = actor?.StaffId;
        h.DiscardedByName = actor?.StaffName;
        h.DiscardReason = reason;
        h.DiscardHow = how;
        h.ApprovedByName = approvedBy;
        ClearClaim(h);
        h.Version++;
        audit.Record(actor, h.TenantId, "held_bill.discard", "held_bill", h.Id,
            null,
            new
            {
                h.CounterId, h.HeldByName, h.CustomerName, h.Note, h.LineCount, h.Value,
                Reason = reason, How = how, ApprovedBy = approvedBy,
            },
            actor == null ? "The shop's rule (Settings › Sales › Held bills)" : null);
    }

    private static void ClearClaim(HeldBill h)
    {
        h.ClaimCounterId = null;
        h.ClaimStaffId = null;
        h.ClaimStaffName = null;
        h.ClaimedAtUtc = null;
        h.ClaimSeenAtUtc = null;
    }

    private static string? CleanNote(string? typed, out string? problem)
    {
        problem = null;
        var note = Contracts.V1.WalkInBuyer.CleanName(typed);
        if (note != null && note.Length > NoteMax)
            problem = $"Keep the name or note to {NoteMax} characters.";
        else if (note != null && note.Any(char.IsControl))
            problem = "The note has a character that cannot be shown.";
        return note;
    }

    private async Task<HeldBillSettingsDto> RulesAsync(CancellationToken ct) =>
        ShopSettingsService.HeldBillsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));

    private async Task<Dictionary<Guid, Counter>> CountersAsync(Actor actor, CancellationToken ct) =>
        await db.Counters.AsNoTracking()
            .Where(c => c.BranchId == actor.BranchId)
            .ToDictionaryAsync(c => c.Id, ct);

    /// <summary>
    /// Prices the cart through the shared sale calculator, as an employee would see it quoted.
    /// A cart the calculator cannot price as a whole is kept with the prices the till sent,
    /// rounded the shop's way.
    /// </summary>
    private async Task<(decimal? total, IReadOnlyList<(decimal? Product, decimal? Line)> lines)>
        PriceAsync(Actor actor, HoldBillRequest r, Counter counter, CancellationToken ct)
    {
        var quoter = actor with
        {
            Role = Domain.Identity.StaffRole.Cashier,
            Permissions = Domain.Identity.Permissions.For(Domain.Identity.StaffRole.Cashier),
        };
        try
        {
            var quote = await sales.QuoteAsync(quoter,
                new QuoteRequest(r.CustomerId, r.PriceTier,
                    r.Lines.Select(l => new SaleLineInput(
                        l.ProductId, l.UnitId, l.Qty,
                        null, l.DiscountPercent is > 0 ? l.DiscountPercent : null, null, null,
                        l.Measure)).ToList(),
                    null,
                    counter.IsActive ? counter.Id : null), ct);
            if (quote.Lines.Count == r.Lines.Count)
                return (quote.Total, quote.Lines.Select(l => ((decimal?)l.UnitPrice, (decimal?)l.Total)).ToList());
        }
        catch (DomainException) { }
        decimal? rounded(decimal? d) => d is { } v ? Money.Round(v) : null;
        return (rounded(r.Total),
            r.Lines.Select(l => (rounded(l.UnitPrice), rounded(l.UnitPrice * l.Qty))).ToList());
    }

    /// <summary>
    /// The conflict a closed bill answers with: sold, taken as an order, or discarded, and by
    /// whom.
    /// </summary>
    private static ConflictException Closed(
        HeldBill h, IReadOnlyDictionary<Guid, Counter> counters) => h.Status switch
    {
        "sold" => new ConflictException("held_bill.closed",
            "This held bill was already sold" + (h.SaleNumber is null ? string.Empty : " as " + h.SaleNumber) + ".",
            new Dictionary<string, object?> { ["status"] = h.Status, ["saleNumber"] = h.SaleNumber }),
        "ordered" => new ConflictException("held_bill.closed",
            "This held bill was already taken as order " + h.SaleNumber + ".",
            new Dictionary<string, object?> { ["status"] = h.Status, ["saleNumber"] = h.SaleNumber }),
        _ => new ConflictException("held_bill.closed",
            "This held bill was discarded" + (h.DiscardedByName is null
                    ? " by the shop's rule" : " by " + h.DiscardedByName) + ": " + h.DiscardReason,
            new Dictionary<string, object?> { ["status"] = h.Status, ["reason"] = h.DiscardReason }),
    };

    /// <summary>
    /// The conflict a bill another till is finishing answers with: which till, who, since when
    /// (shop time) and when the claim lapses.
    /// </summary>
    private static ConflictException InUse(
        HeldBill h, IReadOnlyDictionary<Guid, Counter> counters, DateTime now)
    {
        var till = h.ClaimCounterId is { } c ? counters.GetValueOrDefault(c) : null;
        var since = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(h.ClaimedAtUtc ?? now, DateTimeKind.Utc), SystemClock.Karachi);
        var msg = $"This bill is being finished at {till?.Code ?? "another till"}"
            + (h.ClaimStaffName is null ? string.Empty : " by " + h.ClaimStaffName)
            + $" (since {since:HH:mm}). Ask there, or wait until that till lets it go.";
        return new ConflictException("held_bill.in_use", msg,
            new Dictionary<string, object?>
            {
                ["counterId"] = h.ClaimCounterId,
                ["counterCode"] = till?.Code,
                ["counterName"] = till?.Name,
                ["staffName"] = h.ClaimStaffName,
                ["sinceUtc"] = h.ClaimedAtUtc,
                ["expiresAtUtc"] = h.ClaimSeenAtUtc is { } c2 ? c2 + ClaimLifetime : null,
            });
    }

    private static HeldBillDto Dto(
        HeldBill h, IReadOnlyDictionary<Guid, Counter> counters, Actor actor, DateTime now,
        HeldBillSettingsDto rules, bool fullPhone)
    {
        var counter = counters.GetValueOrDefault(h.CounterId);
        HeldBillClaimDto? claim = null;
        if (h.Status == "open" && LiveClaim(h, now))
        {
            var till = counters.GetValueOrDefault(h.ClaimCounterId!.Value);
            claim = new HeldBillClaimDto(
                h.ClaimCounterId.Value,
                till?.Code ?? "?",
                till?.Name ?? "Another counter",
                h.ClaimStaffName ?? string.Empty,
                h.ClaimedAtUtc ?? h.ClaimSeenAtUtc!.Value,
                h.ClaimSeenAtUtc!.Value + ClaimLifetime);
        }
        List<HeldBillLineDto> lines;
        try
        {
            lines = JsonSerializer.Deserialize<List<HeldBillLineDto>>(h.LinesJson, ApiJson.Options)
                ?? new List<HeldBillLineDto>();
        }
        catch (JsonException)
        {
            lines = new List<HeldBillLineDto>();
        }
        DateTime? discardAt = null;
        if (h.Status == "open" && rules is { Policy: "discard_after", DiscardAfterHours: { } hours })
            discardAt = h.HeldAtUtc.AddHours(hours);
        return new HeldBillDto(
            h.Id, h.CounterId, counter?.Code ?? "?", counter?.Name ?? "Counter",
            h.Status, h.Note, h.CustomerId, h.CustomerName,
            (PriceTierDto?)h.PriceTier,
            h.BuyerName,
            fullPhone ? h.BuyerPhone : Contracts.V1.WalkInBuyer.MaskPhone(h.BuyerPhone),
            lines, h.Value, h.HeldByName, h.HeldByStaffId == actor.StaffId,
            h.FirstHeldAtUtc, h.HeldAtUtc, h.HeldOffline, claim, discardAt,
            h.SaleId, h.SaleNumber, h.ClosedAtUtc,
            h.DiscardedByName ?? (h.DiscardHow == "automatic" ? "The shop's rule" : null),
            h.DiscardReason, h.DiscardHow, h.ApprovedByName);
    }
}
