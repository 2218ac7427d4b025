/*
 * Runs a counter's cash shift from open to close and reports on it. Opening and closing each run
 * inside one unit-of-work write that validates the counter or shift, then writes an audit record
 * and an outbox event. Closing compares the counted cash with an expected figure rebuilt from the
 * journal lines on account "1000" tagged with the shift, and posts any difference as an entry.
 * CashLinesAsync is the shared source of drawer movement for closing, the live expected figure and
 * the closed summary. The read methods scope every lookup to the actor's branch and check
 * permissions before building DTOs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using PriveLio.Domain.Sales;
using PriveLio.Application;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Trade;

namespace PriveLio.Application.Operations;

/// <summary>
/// SHIFTS. A shift has a number (branch and counter code plus a serial), an
/// opening float, and from opening until close the drawer's cash movements
/// are posted against it. Closing counts the cash; the variance is posted as
/// a real entry rather than absorbed silently.
///
/// One open shift per counter, not per staff member.
/// </summary>
public sealed class ShiftService
{
    /// <summary>
    /// hls holds the IStoreDb given to the constructor. Every query below goes through it, so they
    /// all see the same tracked state inside a WriteAsync call.
    /// </summary>
    private readonly IStoreDb hls;
    /// <summary>
    /// hlt runs the write callbacks as one unit. It also queues post-commit work, which CloseAsync
    /// uses for the backup signal.
    /// </summary>
    private readonly UnitOfWork hlt;
    private readonly Numbering hlu;
    private readonly JournalPoster hlv;
    private readonly Outbox hlw;
    private readonly Audit hlx;
    private readonly IClock hly;
    private readonly BackupSignal hlz;

    public ShiftService(IStoreDb db, UnitOfWork uow, Numbering numbering, JournalPoster journal,
        Outbox outbox, Audit audit, IClock clock, BackupSignal backups)
    {
        hls = db;
        hlt = uow;
        hlu = numbering;
        hlv = journal;
        hlw = outbox;
        hlx = audit;
        hly = clock;
        hlz = backups;
    }

    public async Task<ShiftDto> OpenAsync(Actor actor, OpenShiftRequest r, CancellationToken ct)
    {
        // Permission and float are checked before any write starts, so a refused or negative
        // request opens no transaction.
        actor.Require("shift.operate");
        Money.NonNegative(r.OpeningFloat, "opening float");

        // The callback returns only the new id. The DTO is rebuilt by GetAsync after the write
        // completes, so the caller sees the stored row rather than the in-memory object.
        var id = await hlt.WriteAsync(async () =>
        {
            // A counter that is inactive or belongs to another branch is reported as not found,
            // not as forbidden.
            var counter = await hls.Counters.AsNoTracking()
                .SingleOrDefaultAsync(c => c.Id == r.CounterId && c.BranchId == actor.BranchId && c.IsActive, ct)
                ?? throw new NotFoundException("Counter", r.CounterId);

            // One open shift per counter, checked inside the write
            // transaction.
            var alreadyOpen = await hls.Shifts.AnyAsync(
                s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open, ct);
            if (alreadyOpen)
                throw new ConflictException("shift.already_open",
                    $"{counter.Name} already has an open shift.");

            // The branch code forms the start of the shift number's prefix, for example branch
            // "MAIN" and counter "C1" give the prefix "MAIN-C1-SH".
            var branch = await hls.Branches.AsNoTracking()
                .SingleAsync(b => b.Id == actor.BranchId, ct);

            // One clock reading supplies both the opening time and the business date, so the two
            // cannot straddle a date boundary.
            var now = hly.UtcNow;
            var shift = new Shift
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                CounterId = counter.Id,
                StaffId = actor.StaffId,
                Number = await hlu.NextAsync(actor.TenantId, actor.BranchId, counter.Id, "shift",
                    branch.Code + "-" + counter.Code + "-SH", ct),
                BusinessDate = hly.BusinessDate(now),
                OpenedAtUtc = now,
                OpeningFloat = r.OpeningFloat,
            };
            hls.Shifts.Add(shift);

            hlx.Record(actor, actor.TenantId, "shift.open", "shift", shift.Id, null,
                new { shift.Number, shift.OpeningFloat });
            await hlw.AddAsync(actor, "shift.opened", "shift", shift.Id, new
            {
                shift.Id,
                shift.Number,
                shift.CounterId,
                shift.OpeningFloat,
                shift.OpenedAtUtc,
                shift.StaffId,
                StaffName = actor.StaffName,
                BusinessDate = shift.BusinessDate,
            }, ct, 1);
            // Audit and outbox records are added before the write finishes, so they are committed
            // or discarded together with the shift.
            return shift.Id;
        }, ct);

        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// The shift currently open on this counter, or null when nobody has
    /// opened one.
    /// </summary>
    public async Task<ShiftDto?> CurrentAsync(Actor actor, Guid counterId, CancellationToken ct)
    {
        // SingleOrDefaultAsync throws if two open shifts exist on the counter. None yields null,
        // and the DTO is then skipped. No permission is required here.
        var id = await hls.Shifts.AsNoTracking()
            .Where(s => s.CounterId == counterId && s.BranchId == actor.BranchId
                && s.Status == ShiftStatus.Open)
            .Select(s => (Guid?)s.Id)
            .SingleOrDefaultAsync(ct);
        return id is null ? null : await GetAsync(actor, id.Value, ct);
    }

    /// <summary>
    /// Close it. The variance — counted minus expected — becomes a real entry
    /// against the over/short account, and the closed event carries the
    /// counted, expected and variance figures. Held bills on the counter must
    /// be settled first.
    /// </summary>
    public async Task<ShiftDto> CloseAsync(Actor actor, Guid shiftId, CloseShiftRequest r,
        CancellationToken ct)
    {
        actor.Require("shift.operate");
        Money.NonNegative(r.CountedCash, "counted cash");

        await hlt.WriteAsync(async () =>
        {
            // Loaded without AsNoTracking, so the status and cash fields set below are saved by
            // the surrounding write.
            var shift = await hls.Shifts.SingleOrDefaultAsync(s => s.Id == shiftId
                && s.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException("Shift", shiftId);

            // Your sales, your drawer: closing someone else's shift needs
            // shift.review.
            if (shift.StaffId != actor.StaffId)
                actor.Require("shift.review");
            // The ownership check runs before the status check. A non-owner without shift.review
            // is refused even on an already closed shift.
            if (shift.Status != ShiftStatus.Open)
                throw new ConflictException("shift.already_closed", "This shift is already closed.");

            // Held bills must be settled before close, and the message names
            // the fix.
            var holds = await HeldBillService.UnsettledAsync(
                hls, await hls.StoreSettings.AsNoTracking().SingleAsync(ct),
                shift.CounterId, hly.UtcNow, ct);
            // The pattern also treats a null result as no holds. The counter is read only to name
            // it in the message. The details carry the held bill ids so a client can act on each
            // one.
            if (holds is { Count: > 0 })
            {
                var counter = await hls.Counters.AsNoTracking()
                    .SingleAsync(c => c.Id == shift.CounterId, ct);
                throw new ConflictException(
                    "shift.held_bills_open",
                    $"{counter.Name} has {holds.Count} held " +
                    $"{(holds.Count == 1 ? "bill" : "bills")}. This shop settles held bills " +
                    "before a shift closes: resume and sell, move to another counter, or " +
                    "discard each one.",
                    new Dictionary<string, object?>
                    {
                        ["count"] = holds.Count,
                        ["counterId"] = shift.CounterId,
                        ["heldBillIds"] = holds.Select(h => h.Id).ToList(),
                    });
            }

            // The expected figure is computed before the status changes. Any cash line posted
            // against the shift so far counts toward it.
            var gap = await CashLinesAsync(shift.Id, ct);
            var expected = CashDrawer.Expected(shift.OpeningFloat,
                gap.Select(l => (l.Debit, l.Credit)));
            var now = hly.UtcNow;

            shift.Status = ShiftStatus.Closed;
            shift.ClosedAtUtc = now;
            shift.ClosedBy = actor.StaffId;
            shift.CountedCash = r.CountedCash;
            shift.ExpectedCash = expected;
            // Counted minus expected. For example, counted 950 against expected 1000 gives -50, a
            // shortage, and counted 1020 gives +20, an overage.
            shift.Variance = r.CountedCash - expected;
            // Null denominations stay null rather than serialising to a JSON null. ReportAsync
            // reads the stored text back as a string-to-int map.
            shift.DenominationsJson = r.Denominations is null
                ? null : JsonSerializer.Serialize(r.Denominations);
            shift.Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim();

            // A zero variance posts no entry. The amount is always passed as a positive number,
            // and the sign only chooses which side each account takes.
            if (shift.Variance != 0)
            {
                var variance = shift.Variance.Value;
                // For -50, account "5900" is debited 50 and "1000" credited 50. For +20, "1000" is
                // debited 20 and "5900" credited 20.
                var draft = variance < 0
                    ? new JournalDraft().Debit("5900", -variance).Credit("1000", -variance)
                    : new JournalDraft().Debit("1000", variance).Credit("5900", variance);
                // The entry is dated to the business date of the close time, not the shift's
                // opening business date, which can differ for a shift spanning midnight.
                await hlv.PostAsync(actor, hly.BusinessDate(now), "shift_close", shift.Id, shift.Number,
                    $"Cash {(variance < 0 ? "short" : "over")} on {shift.Number}",
                    draft,
                    ct);
            }

            hlx.Record(actor, actor.TenantId, "shift.close", "shift", shift.Id, null,
                new { shift.CountedCash, shift.ExpectedCash, shift.Variance }, null);

            await hlw.AddAsync(actor, "shift.closed", "shift", shift.Id, new
            {
                ShiftId = shift.Id,
                shift.Number,
                shift.CountedCash,
                shift.ExpectedCash,
                shift.Variance,
                shift.ClosedAtUtc,
                ClosedBy = shift.ClosedBy,
                StaffName = actor.StaffName,
                BusinessDate = hly.BusinessDate(now),
            }, ct, 2);
            // The backup signal is queued to run only after commit, so a failed close never
            // triggers it.
            hlt.AfterCommit(hlz.ShiftClosed);
            return shift.Id;
        }, ct);

        return await GetAsync(actor, shiftId, ct);
    }

    /// <summary>
    /// Closes the given shift with counted cash equal to expected, so no variance entry is posted.
    /// It runs no transaction, permission, status or held-bill check of its own and queues no
    /// backup signal.
    /// </summary>
    internal async Task CloseWithoutCountAsync(Actor actor, Shift shift, string note, CancellationToken ct)
    {
        // Expected is the drawer as it stands; the variance is zero by
        // construction, which is what "close to expectation" means.
        var gap = await CashLinesAsync(shift.Id, ct);
        var expected = CashDrawer.Expected(shift.OpeningFloat,
            gap.Select(l => (l.Debit, l.Credit)));
        var now = hly.UtcNow;

        shift.Status = ShiftStatus.Closed;
        shift.ClosedAtUtc = now;
        shift.ClosedBy = actor.StaffId;
        shift.CountedCash = expected;
        shift.ExpectedCash = expected;
        shift.Variance = 0m;
        // Notes are cut to the first 500 characters, so a 600-character note keeps characters 1 to
        // 500. The audit record still receives the full note.
        shift.Notes = note.Length <= 500 ? note : note[..500];

        hlx.Record(actor, actor.TenantId, "shift.close", "shift", shift.Id, null,
            new { shift.CountedCash, shift.ExpectedCash, shift.Variance }, note);
        await hlw.AddAsync(actor, "shift.closed", "shift", shift.Id, new
        {
            ShiftId = shift.Id,
            shift.Number,
            shift.CountedCash,
            shift.ExpectedCash,
            shift.Variance,
            shift.ClosedAtUtc,
            ClosedBy = shift.ClosedBy,
            StaffName = actor.StaffName,
            BusinessDate = hly.BusinessDate(now),
        }, ct, 2);
    }

    /// <summary>
    /// A shift opened for a settlement: no opening float, the given business
    /// date and opening time, and the note recorded on it.
    /// </summary>
    internal async Task<Shift> OpenForScaleAsync(Actor actor, Counter counter, DateOnly businessDate,
        DateTime openedAtUtc, string note, CancellationToken ct)
    {
        // Unlike OpenAsync, this path checks neither counter activity nor an existing open shift,
        // and runs no WriteAsync or permission check itself. It draws from the same number
        // sequence and prefix, though.
        var branch = await hls.Branches.AsNoTracking()
            .SingleAsync(b => b.Id == actor.BranchId, ct);
        var shift = new Shift
        {
            Id = Ids.New(),
            TenantId = actor.TenantId,
            BranchId = actor.BranchId,
            CounterId = counter.Id,
            StaffId = actor.StaffId,
            Number = await hlu.NextAsync(actor.TenantId, actor.BranchId, counter.Id, "shift",
                branch.Code + "-" + counter.Code + "-SH", ct),
            BusinessDate = businessDate,
            OpenedAtUtc = openedAtUtc,
            OpeningFloat = 0m,
            Notes = note.Length <= 500 ? note : note[..500],
        };
        hls.Shifts.Add(shift);

        // The note is passed as the audit record's last argument here, whereas OpenAsync passes
        // none.
        hlx.Record(actor, actor.TenantId, "shift.open", "shift", shift.Id, null,
            new { shift.Number, shift.OpeningFloat }, note);
        await hlw.AddAsync(actor, "shift.opened", "shift", shift.Id, new
        {
            shift.Id,
            shift.Number,
            shift.CounterId,
            shift.OpeningFloat,
            shift.OpenedAtUtc,
            shift.StaffId,
            StaffName = actor.StaffName,
            BusinessDate = shift.BusinessDate,
        }, ct, 1);
        return shift;
    }

    public async Task<ShiftDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Scoped to the actor's branch, so a shift id from another branch reads as not found. No
        // permission check is made here; DetailAsync adds one.
        var shift = await hls.Shifts.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.BranchId == actor.BranchId, ct)
            ?? throw new NotFoundException("Shift", id);

        var counter = await hls.Counters.AsNoTracking().SingleAsync(c => c.Id == shift.CounterId, ct);
        var staff = await hls.Staff.AsNoTracking().SingleAsync(x => x.Id == shift.StaffId, ct);
        // Counts every sale tagged with the shift, whatever its status.
        var salesCount = await hls.Sales.CountAsync(x => x.ShiftId == shift.Id, ct);

        // A closed shift's summary is a report: the drawer lines come from the
        // entries that were actually written against it.
        ShiftCashSummaryDto? summary = null;
        if (shift.Status == ShiftStatus.Closed)
        {
            var lines = await CashLinesAsync(shift.Id, ct);
            // Sources named here are split into their own summary figures. Any other source,
            // including the "shift_close" variance entries, lands in OtherCash.
            string[] known =
            [
                "sale", "customer_receipt", "sale_return", "sale_void", "purchase", "purchase_void",
                "purchase_later_charge", "purchase_later_charge_void", "supplier_payment",
                "supplier_advance", "supplier_advance_refund", "customer_deposit", "advance_refund",
                "expense", "expense_void", "bank_deposit", "bank_withdrawal", "owner_drawing",
                "owner_drawing_void", "owner_capital", "owner_capital_void",
            ];
            // Debit minus credit makes cash in positive. A return paid out 30 in cash gives
            // By("sale_return") = -30, and the negation below reports refunds of 30.
            decimal By(string source) => lines.Where(l => l.Source == source).Sum(l => l.Debit - l.Credit);
            // Each outflow category is negated so it reads as a positive amount, while inflows
            // such as sales, receipts, advances and owner capital keep the raw sign.
            summary = new ShiftCashSummaryDto(
                CashSales: By("sale"), CashRecoveries: By("customer_receipt"),
                CashRefunds: -(By("sale_return") + By("sale_void")),
                CashPurchases: -(By("purchase") + By("purchase_void") + By("purchase_later_charge")
                    + By("purchase_later_charge_void")),
                CashSupplierPayments: -(By("supplier_payment") + By("supplier_advance") + By("supplier_advance_refund")),
                OtherCash: lines.Where(l => !known.Contains(l.Source)).Sum(l => l.Debit - l.Credit),
                CashAdvances: By("customer_deposit") + By("advance_refund"),
                CashExpenses: -(By("expense") + By("expense_void")),
                CashToBank: -(By("bank_deposit") + By("bank_withdrawal")),
                OwnerTook: -(By("owner_drawing") + By("owner_drawing_void")),
                OwnerPutIn: By("owner_capital") + By("owner_capital_void"));
        }

        // A closed shift reports the stored expected figure and variance. An open one reports no
        // variance. Its expected cash is hidden when BlindClose is set, and is otherwise
        // recomputed live from the journal.
        return new ShiftDto(
            shift.Id,
            shift.Number,
            shift.CounterId,
            counter.Code,
            staff.DisplayName,
            shift.Status.ToString().ToLowerInvariant(),
            shift.BusinessDate,
            shift.OpenedAtUtc,
            shift.OpeningFloat,
            shift.ClosedAtUtc,
            shift.CountedCash,
            ExpectedCash: shift.Status == ShiftStatus.Closed ? shift.ExpectedCash
                : await hls.StoreSettings.AsNoTracking().Select(x => x.BlindClose).SingleAsync(ct)
                    ? null
                    : CashDrawer.Expected(shift.OpeningFloat,
                        (await CashLinesAsync(shift.Id, ct)).Select(l => (l.Debit, l.Credit))),
            Variance: shift.Status == ShiftStatus.Closed ? shift.Variance : null,
            Summary: summary,
            SalesCount: salesCount);
    }

    /// <summary>
    /// The shift register, filtered by business date, counter and status.
    /// Newest first.
    /// </summary>
    public async Task<Paged<ShiftDto>> ListAsync(Actor actor, DateOnly? from, DateOnly? to,
        Guid? counterId, string? status, int page, int pageSize, CancellationToken ct)
    {
        // Either permission admits the caller. Only shift.review widens the list beyond the
        // caller's own shifts.
        actor.RequireAny("shift.operate", "shift.review");

        var query = hls.Shifts.AsNoTracking().Where(s => s.BranchId == actor.BranchId);
        // A reviewer sees the whole branch; everyone else sees only their own
        // shifts.
        if (!actor.Can("shift.review"))
            query = query.Where(s => s.StaffId == actor.StaffId);
        // Both bounds are inclusive business dates, and each applies only when given.
        if (from is { } f) query = query.Where(s => s.BusinessDate >= f);
        if (to is { } t) query = query.Where(s => s.BusinessDate <= t);
        if (counterId is { } c) query = query.Where(s => s.CounterId == c);
        // Any status other than exactly "open" or "closed", including null or different casing,
        // leaves the status unfiltered.
        query = status switch
        {
            "open" => query.Where(s => s.Status == ShiftStatus.Open),
            "closed" => query.Where(s => s.Status == ShiftStatus.Closed),
            _ => query,
        };

        // Page 0 becomes 1 and a size of 500 becomes 200. Page 3 with size 20 skips 40 rows.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        // The total is counted on the filtered query before paging, so it reflects all matches
        // rather than the page.
        var total = await query.CountAsync(ct);
        var shifts = await query.OrderByDescending(s => s.OpenedAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync(ct);

        // Counters, staff and sales are fetched in three batched queries for the page rather than
        // one query per shift.
        var ids = shifts.Select(s => (Guid?)s.Id).ToList();
        // All counters in the branch are loaded. An id without an entry shows as "?", and a
        // missing staff member as an empty name.
        var counters = await hls.Counters.AsNoTracking()
            .Where(x => x.BranchId == actor.BranchId)
            .ToDictionaryAsync(x => x.Id, x => x.Code, ct);
        var staffIds = shifts.Select(s => s.StaffId).Distinct().ToList();
        var staff = await hls.Staff.AsNoTracking().Where(x => staffIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        var bills = await hls.Sales.AsNoTracking()
            .Where(x => ids.Contains(x.ShiftId))
            .Select(x => x.ShiftId)
            .ToListAsync(ct);
        // Sales are grouped in memory. A shift with no sales has no key, and GetValueOrDefault
        // yields 0.
        var billsByShift = bills.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());

        var items = shifts.Select(s =>
        {
            var closed = s.Status == ShiftStatus.Closed;
            // List rows never carry a summary and, unlike GetAsync, never compute a live expected
            // figure for open shifts.
            return new ShiftDto(
                s.Id,
                s.Number,
                s.CounterId,
                counters.GetValueOrDefault(s.CounterId, "?"),
                staff.GetValueOrDefault(s.StaffId, ""),
                s.Status.ToString().ToLowerInvariant(),
                s.BusinessDate,
                s.OpenedAtUtc,
                s.OpeningFloat,
                s.ClosedAtUtc,
                s.CountedCash,
                ExpectedCash: closed ? s.ExpectedCash : null,
                Variance: closed ? s.Variance : null,
                Summary: null,
                SalesCount: billsByShift.GetValueOrDefault(s.Id));
        }).ToList();

        return new Paged<ShiftDto>(items, page, pageSize, total);
    }

    // One shift; someone else's shift needs shift.review.
    public async Task<ShiftDto> DetailAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.RequireAny("shift.operate", "shift.review");
        // Only the owner id is read first, so the permission check happens before the full DTO is
        // built.
        var owner = await hls.Shifts.AsNoTracking().Where(s => s.Id == id
            && s.BranchId == actor.BranchId).Select(s => (Guid?)s.StaffId)
            .SingleOrDefaultAsync(ct)
            ?? throw new NotFoundException("Shift", id);
        // The second lookup by id needs no branch filter, because DetailAsync has already
        // confirmed that the shift exists in the actor's branch.
        if (owner != actor.StaffId) actor.Require("shift.review");
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// The shift's full report: sales, returns and voids with their tender
    /// totals and, for a closed shift, its cash movements other than sales,
    /// returns and voids.
    /// </summary>
    public async Task<ShiftReportDto> ReportAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var dto = await DetailAsync(actor, id, ct);
        var s = await hls.Shifts.AsNoTracking().SingleAsync(x => x.Id == id, ct);

        var counter = await hls.Counters.AsNoTracking().Where(x => x.Id == s.CounterId)
            .Select(x => x.Name).SingleAsync(ct);
        var by = s.ClosedBy is { } by0
            ? await hls.Staff.AsNoTracking().Where(x => x.Id == by0)
                .Select(x => x.DisplayName).SingleOrDefaultAsync(ct)
            : null;

        // This loads every sale on the shift regardless of status. Voids are loaded separately
        // with their payments.
        var sales = await hls.Sales.AsNoTracking()
            .Include(x => x.Payments)
            .Where(x => x.ShiftId == s.Id).ToListAsync(ct);
        var returns = await hls.SaleReturns.AsNoTracking()
            .Where(x => x.ShiftId == s.Id).ToListAsync(ct);
        // A voided sale counts against its void shift when one is set, and otherwise against the
        // shift it was sold on.
        var voided = await hls.Sales.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Voided && (x.VoidShiftId ?? x.ShiftId) == s.Id)
            .Include(x => x.Payments).ToListAsync(ct);

        var closed = s.Status == ShiftStatus.Closed;

        var tenders = sales.SelectMany(x => x.Payments)
            .Where(p => closed || p.Tender != Tender.OnAccount)   // claim is not cash in an open till
            .GroupBy(p => p.Tender).OrderBy(g => g.Key)
            .Select(g => new TenderTotalDto((TenderDto)g.Key, g.Sum(p => p.Amount))).ToList();
        // Returns contribute their refund tender and total. Voids contribute each original payment
        // with its tender. Both are grouped by tender like the collected totals.
        var refunds = returns.Select(r => (r.RefundTender, r.Total))
            .Concat(voided.SelectMany(v => v.Payments).Select(p => (p.Tender, p.Amount)))
            .Where(x => closed || x.Item1 != Tender.OnAccount)
            .GroupBy(x => x.Item1).OrderBy(g => g.Key)
            .Select(g => new TenderTotalDto((TenderDto)g.Key, g.Sum(x => x.Item2))).ToList();

        // Every cash move against this shift other than sales, returns and
        // voids, grouped per entry so multi-line entries read as one event.
        var cashLines = closed
            ? (await hls.JournalLines.AsNoTracking()
                .Where(l => l.ShiftId == s.Id && l.AccountCode == "1000")
                .Join(hls.JournalEntries.AsNoTracking(), l => l.EntryId, e => e.Id,
                    (l, e) => new { l.EntryId, e.PostedAtUtc, e.SourceType, e.SourceNumber,
                                    e.Memo, l.Debit, l.Credit })
                .ToListAsync(ct))
                .Where(x => x.SourceType is not ("sale" or "sale_return" or "sale_void"))
                .GroupBy(x => x.EntryId)
                .Select(g => new ShiftCashLineDto(
                    g.First().PostedAtUtc, g.First().SourceType, g.First().SourceNumber,
                    g.First().Memo, g.Sum(x => x.Debit), g.Sum(x => x.Credit)))
                .OrderBy(x => x.PostedAtUtc).ToList()
            : [];

        var denoms = s.DenominationsJson is { } dj
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(dj)
            : null;

        return new ShiftReportDto(
            dto, counter,
            ReturnsCount: returns.Count,
            SalesTotal: sales.Sum(x => x.Total),
            DiscountTotal: sales.Sum(x => x.DiscountTotal),
            TaxTotal: sales.Sum(x => x.TaxTotal),
            ReturnsTotal: returns.Sum(r => r.Total),
            Collected: tenders,
            Refunded: refunds,
            CashLines: cashLines,
            Notes: s.Notes,
            ClosedBy: by,
            Denominations: denoms,
            VoidsCount: voided.Count,
            VoidsTotal: voided.Sum(x => x.Total));
    }

    /// <summary>
    /// Joins cash-account lines tagged with the shift to their entries to pick up the source type.
    /// The result is materialised and then reshaped into tuples, and an empty list means no cash
    /// moved.
    /// </summary>
    private async Task<List<(string Source, decimal Debit, decimal Credit)>> CashLinesAsync(
        Guid shiftId, CancellationToken ct)
    {
        // Every posted cash effect, tagged by what produced it — a sale, a
        // customer receipt, an expense — so the summary can say where the
        // drawer's movement came from rather than netting it away.
        var rows = await hls.JournalLines.AsNoTracking()
            .Where(l => l.ShiftId == shiftId && l.AccountCode == "1000")
            .Join(hls.JournalEntries.AsNoTracking(), l => l.EntryId, e => e.Id,
                (l, e) => new { e.SourceType, l.Debit, l.Credit })
            .ToListAsync(ct);
        return rows.Select(x => (x.SourceType, x.Debit, x.Credit)).ToList();
    }
}
