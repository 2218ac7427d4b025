using System.Net.Http;
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

/// <summary>
/// Restore finish: the operator restored the nightly file onto a new PC
/// and gave the PriveLio the last number each counter printed; from here on this
/// PC numbers its bills, returns, shifts, purchases, payments and expenses *after
/// those numbers* — no two store PCs ever share a number, and the busy days after
/// a restore use a block of numbers nobody else uses.
///
/// Decided numbers are already in the restored file. Receipts printed after the
/// backup are on printouts only: they come back through "Recover from PriveLio
/// Cloud" (the old PC paired with PriveLio Cloud sent them) — recover first when
/// the backup was paired, and afterwards, once the operator has turned the reprints
/// into records, finish again: the finish then also marks past the printouts and
/// agrees with FBR.
/// </summary>
public sealed class RestoreFinishService
{
    public const string Typed = "typed";
    public const string Mark = "mark";

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Numbering _numbering;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly ICloudClient _cloud;
    private readonly ISecretProtector _secrets;

    private static bool Unmarked(string documentType)
        // Nobody reconciles these with FBR: no gap needed, so no digits lost.
        => documentType is "journal" or "import" || documentType.StartsWith("sku.", StringComparison.Ordinal);
    public RestoreFinishService(
        IStoreDb db,
        UnitOfWork uow,
        Numbering numbering,
        Audit audit,
        IClock clock,
        ICloudClient cloud,
        ISecretProtector secrets)
    {
        _db = db;
        _uow = uow;
        _numbering = numbering;
        _audit = audit;
        _clock = clock;
        _cloud = cloud;
        _secrets = secrets;
    }

    /// <summary>What is waiting for this PC: null when nothing was restored.</summary>
    public static RestoreNoticeDto? NoticeOf(StoreSettings s)
        => !s.RestoreFinishPending ? null :
        new(true, BackupWasPaired(s), s.RecoveryState);

    /// <summary>
    /// Whether the restored file came from a shop paired with PriveLio Cloud —
    /// decides whether recovery from the cloud can still bring back what the old
    /// store PC sent after the backup: the pairing itself comes back with the
    /// restore (it rides in the file), and were this PC paired again now, the
    /// recovery would run as a cloud request.
    /// </summary>
    public static bool BackupWasPaired(StoreSettings s)
        => s.CloudTenantId.HasValue || s.CloudUrl is not null;

    public async Task<RestoreFinishDto> StatusAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("backup.restore");
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // While a restore waits, the numbers the cloud last held count in too —
        // the same numbers the shop showed its customers before "Recover from
        // PriveLio Cloud" filled them in. Once finished, the cloud is not asked.
        List<string> cloudNumbers;
        string? cloudNote;
        if (s.RestoreFinishPending)
            (cloudNumbers, cloudNote) = await CloudNumbersAsync(s, ct);
        else
        {
            cloudNumbers = [];
            cloudNote = null;
        }
        var known = await KnownAsync(cloudNumbers, [], ct);
        var typed = await PlanAsync(s, Typed, known, tracked: false, ct);
        var mark = await PlanAsync(s, Mark, known, tracked: false, ct);
        return await DescribeAsync(s, typed, mark, cloudNumbers.Count, cloudNote, ct);
    }

    /// <summary>
    /// Finish (or preview) the restore. `typed` needs the last numbers the
    /// counters printed before the crash (read off the receipts, or FBR's
    /// records); `mark` skips them and moves every series to a fresh block past
    /// this restore's mark. Cloud recovery of post-backup receipts
    /// must come first on a shop paired with PriveLio Cloud — `skipRecovery`
    /// is the way to finish without it.
    /// </summary>
    public async Task<RestoreFinishDto> FinishAsync(
        Actor actor, FinishRestoreRequest r, CancellationToken ct)
    {
        actor.Require("backup.restore");
        var mode = (r.Mode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode is not (Typed or Mark))
            throw new DomainException("validation.failed",
                "Please correct the highlighted fields.",
                new Dictionary<string, object>
                {
                    ["mode"] = "Choose the last numbers printed, or a restore mark.",
                });
        var s0 = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (!s0.RestoreFinishPending)
            throw new ConflictException("restore.not_pending",
                "No restore is waiting to be finished: this store numbers its documents as usual.");
        // A shop paired with PriveLio Cloud (on the restored file, or on this PC
        // anew): what the old store PC sent after the backup is only in the cloud.
        if (!r.Preview && BackupWasPaired(s0)
            && s0.RecoveryState is null or "running" or "failed" && !r.SkipRecovery)
            throw new DomainException("restore.recover_first",
                "This shop was paired with PriveLio Cloud. Recover what the old store PC sent " +
                "after the backup first (Finish the restore › Recover from PriveLio Cloud), so " +
                "those bills come back with their own numbers; or choose to finish without " +
                "recovering.");
        // What plain typed numbering already uses (and ought to keep using): the
        // numbers the cloud last held — the same numbers the shop showed its
        // customers before "Recover from PriveLio Cloud" filled them in.
        var (cloudNumbers, cloudNote) = await CloudNumbersAsync(s0, ct);
        // The receipt check runs on the preview as well — a typo fails the preview,
        // not only the press of the button.
        var typedInputs = await CheckTypedAsync(s0, mode, r.Counters ?? [], ct);
        if (r.Preview)
        {
            var known = await KnownAsync(cloudNumbers, typedInputs, ct);
            var typed = await PlanAsync(s0, Typed, known, tracked: false, ct);
            var mark = await PlanAsync(s0, Mark, known, tracked: false, ct);
            return await DescribeAsync(s0, typed, mark, cloudNumbers.Count, cloudNote, ct);
        }
        await _uow.WriteAsync(async () =>
        {
            _numbering.AllowWhileRestoreUnfinished = true;
            var s = await _db.StoreSettings.SingleAsync(ct);
            if (!s.RestoreFinishPending)
                throw new ConflictException("restore.not_pending",
                    "This restore was finished meanwhile (on another PC). Nothing was changed.");
            var known = await KnownAsync(cloudNumbers, typedInputs, ct);
            var plan = await PlanAsync(s, mode, known, tracked: true, ct);
            var finished = new List<object>();
            foreach (var p in plan.Series.Where(p => p.Next > p.Current))
            {
                var row = p.Row;
                if (row is null)
                {
                    row = new NumberSeries
                    {
                        Id = Ids.New(), TenantId = s.TenantId, BranchId = s.BranchId,
                        CounterId = p.CounterId, DocumentType = p.DocumentType,
                    };
                    _db.NumberSeries.Add(row);
                }
                row.Format = p.Format;
                row.Period = p.Period;
                row.Prefix = p.Prefix;
                row.NextValue = p.Next;
                finished.Add(new { documentType = p.DocumentType, counter = p.CounterCode,
                    at = p.Show(p.Current), next = p.Show(p.Next) });
            }
            var today = _clock.BusinessDate(_clock.UtcNow);
            if (mode == Mark)
            {
                s.RestoreMark = plan.Mark;
                s.NumberCarryThrough = s.NumberCarryThrough is { } ct0 && ct0 > today
                    ? ct0 : today;
            }
            if (s.RecoveryState is null or "running" or "failed"
                && BackupWasPaired(s) && r.SkipRecovery)
            {
                s.RecoveryState = "skipped";
                s.RecoveryFinishedAtUtc = _clock.UtcNow;
                s.RecoveryBy = actor.StaffName;
                s.RecoveryNote = "Finished without recovering from PriveLio Cloud: " +
                    "what the old store PC sent after the backup is only in the cloud.";
            }
            s.RestoreFinishPending = false;
            s.RestoreFinishedAtUtc = _clock.UtcNow;
            s.RestoreFinishedBy = actor.StaffName;
            s.RestoreFinishedHow = mode;
            _audit.Record(actor, actor.TenantId, "restore.finish", "store_settings", s.BranchId,
                null,
                new
                {
                    how = mode, mark = mode == Mark ? plan.Mark : (int?)null,
                    typed = typedInputs.Select(t => new { code = t.Counter.Code,
                        bill = t.LastBill, @return = t.LastReturn }),
                    cloudNumbers = cloudNumbers.Count, cloud = cloudNote,
                    recovery = s.RecoveryState, series = finished,
                },
                null);
            return true;
        }, ct);
        return await StatusAsync(actor, ct);
    }

    /// <summary>Typed mode: one legible receipt check per counter that needs one.</summary>
    private async Task<List<TypedCounter>> CheckTypedAsync(
        StoreSettings s, string mode, IReadOnlyList<RestoreCounterInput> inputs,
        CancellationToken ct)
    {
        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var counters = await _db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId && c.IsActive)
            .OrderBy(c => c.Code).ToListAsync(ct);
        var rules = BillNumberRules.Of(s);
        var today = _clock.BusinessDate(_clock.UtcNow);
        var errors = new Dictionary<string, object>();
        var typed = new List<TypedCounter>();
        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            var counter = counters.FirstOrDefault(c => c.Id == input.CounterId);
            if (counter is null)
            {
                errors[$"counters[{i}].counterId"] =
                    "This counter is not one of the shop's active counters.";
                continue;
            }
            var lastBill = Clean(input.LastBill);
            var lastReturn = Clean(input.LastReturn);
            if (mode == Mark)
                continue;
            async Task<string?> Check(string pattern, string documentType, string number)
            {
                var kind = documentType == "sale" ? "bill" : "return";
                var shape = BillNumberFormat.Format(
                    pattern, branch.Code, counter.Code, today, 1, rules.Digits);
                if (!BillNumberFormat.TryRead(pattern, branch.Code, counter.Code, number,
                        out var value, out var number_year, out var number_month))
                    return $"{number} does not look like a {kind} number of {counter.Name}: " +
                           $"they look like {shape}. Type it exactly as the receipt or FBR's " +
                           "records show it.";
                // A number of a month still to come cannot be the last one printed.
                if (number_year is { } year && number_year > today.Year ||
                    number_year == today.Year && number_month is { } month && month > today.Month)
                    return $"{number} is of a month still to come. Type the number on the " +
                           $"last {kind} printed on {counter.Name}.";
                var last = await LastAsync(counter.Id, documentType, ct);
                if (last is not null
                    && BillNumberFormat.TryRead(pattern, branch.Code, counter.Code, last,
                        out var last_value, out var last_year, out var last_month)
                    && last_year == number_year && last_month == number_month
                    // In the same month, a number before the latest one the store
                    // already has cannot be the last printed.
                    && value < last_value)
                    return $"{number} is before the last {kind} this store already has on " +
                           $"{counter.Name} ({last}). Type the number on the very last " +
                           $"{kind} printed there.";
                return null;
            }
            if (lastBill is not null)
            {
                var error = await Check(rules.BillPattern, "sale", lastBill);
                if (error is not null) errors[$"counters[{i}].lastBill"] = error;
            }
            if (lastReturn is not null)
            {
                var error = await Check(rules.ReturnPattern, "return",
                    lastReturn);
                if (error is not null) errors[$"counters[{i}].lastReturn"] = error;
            }
            typed.Add(new TypedCounter(counter, lastBill, lastReturn));
        }
        // Every counter that already rang bills needs its last one; a counter
        // that never rang (no bill in the file) may be skipped.
        if (mode == Typed)
        {
            for (var i = 0; i < counters.Count; i++)
            {
                var c = counters[i];
                if (typed.All(t => t.Counter.Id != c.Id || t.LastBill is null)
                    && await LastAsync(c.Id, "sale", ct) is not null)
                {
                    var at = inputs.ToList().FindIndex(x => x.CounterId == c.Id);
                    errors[at < 0 ? $"counter.{c.Code}" : $"counters[{at}].lastBill"] =
                        $"Type the last bill number printed on {c.Name} (its last receipt, or " +
                        "FBR's records), or go on with a restore mark.";
                }
            }
        }
        if (errors.Count > 0)
            throw new DomainException("validation.failed",
                "Please correct the highlighted fields.", errors);
        return typed;
    }

    private static string? Clean(string? number)
        => string.IsNullOrWhiteSpace(number) ? null : number.Trim().ToUpperInvariant();

    private async Task<string?> LastAsync(Guid counterId, string documentType, CancellationToken ct)
        => documentType == "return"
            ? await _db.SaleReturns.AsNoTracking()
                .Where(x => x.CounterId == counterId)
                .OrderByDescending(x => x.PostedAtUtc)
                .Select(x => x.Number).FirstOrDefaultAsync(ct)
            : await _db.Sales.AsNoTracking()
                .Where(x => x.CounterId == counterId)
                .OrderByDescending(x => x.PostedAtUtc)
                .Select(x => x.Number).FirstOrDefaultAsync(ct);

    /// <summary>
    /// What the cloud last holds for this shop (an empty list + a note when it
    /// cannot be asked: not paired, unreachable, or refused).
    /// </summary>
    private async Task<(List<string> Numbers, string? Note)> CloudNumbersAsync(
        StoreSettings s, CancellationToken ct)
    {
        if (!s.IsPaired)
            return ([], BackupWasPaired(s)
                ? "This PC is not paired with PriveLio Cloud again yet, so the cloud's numbers are " +
                  "not included: pair it first (Sync & FBR), or rely on the numbers typed or a " +
                  "restore mark."
                : null);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            var numbers = await _cloud.NumbersAsync(new Uri(s.CloudUrl!),
                _secrets.Unprotect(s.DeviceTokenProtected), cts.Token);
            return (numbers.Documents.Select(d => d.Number)
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList(), null);
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException
            or OperationCanceledException or HttpRequestException)
        {
            return ([], "PriveLio Cloud's numbers could not be fetched (" + ex.Message +
                "). They are not included: rely on the numbers typed, the records recovered, " +
                "or a restore mark.");
        }
    }

    /// <summary>
    /// Every number already known — the cloud's, the numbers typed off the
    /// receipts, and those the recovered outbox events carry.
    /// </summary>
    private async Task<List<string>> KnownAsync(
        IEnumerable<string> cloudNumbers, IEnumerable<TypedCounter> typed, CancellationToken ct)
    {
        var known = new List<string>(cloudNumbers);
        foreach (var t in typed)
        {
            if (t.LastBill is not null) known.Add(t.LastBill);
            if (t.LastReturn is not null) known.Add(t.LastReturn);
        }
        var pending = await _db.OutboxEvents.AsNoTracking()
            .Where(e => e.RecoveredAtUtc != null)
            .Select(e => e.PayloadJson).ToListAsync(ct);
        foreach (var json in pending)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var key in new[] { "number", "receiptNumber" })
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty(key, out var n)
                        && n.ValueKind == JsonValueKind.String
                        && n.GetString() is { Length: > 0 } number)
                        known.Add(number);
            }
            catch (JsonException) { }
        }
        return known;
    }

    private sealed class SeriesPlan
    {
        public NumberSeries? Row { get; init; }
        public Guid? CounterId { get; init; }
        public string DocumentType { get; init; } = string.Empty;
        public string? Format { get; init; }
        public string Period { get; init; } = string.Empty;
        public string Prefix { get; init; } = string.Empty;
        public string? Pattern { get; init; }
        public string CounterCode { get; init; } = string.Empty;
        public int Digits { get; init; } = 6;
        public long Current { get; init; }
        public long Next { get; set; }
        public Func<long, string> Show { get; init; } = v => v.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private sealed record Plan(List<SeriesPlan> Series, int Mark);

    internal sealed record TypedCounter(
        Counter Counter, string? LastBill, string? LastReturn);

    private async Task<Plan> PlanAsync(
        StoreSettings s, string mode, List<string> known, bool tracked, CancellationToken ct)
    {
        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var counters = await _db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId && c.IsActive)
            .OrderBy(c => c.Code).ToListAsync(ct);
        var allCounters = await _db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId).ToDictionaryAsync(c => c.Id, ct);
        var rows = tracked
            ? await _db.NumberSeries.Where(n => n.TenantId == s.TenantId && n.BranchId == s.BranchId).ToListAsync(ct)
            : await _db.NumberSeries.AsNoTracking()
                .Where(n => n.TenantId == s.TenantId && n.BranchId == s.BranchId).ToListAsync(ct);
        var rules = BillNumberRules.Of(s);
        var purchases = PurchaseNumberRules.Of(s);
        var today = _clock.BusinessDate(_clock.UtcNow);
        var mark = s.RestoreMark + 1;
        var plan = new List<SeriesPlan>();
        var perCounter = rules.Scope == "counter";
        foreach (var documentType in new[] { "sale", "return" })
        {
            var pattern = rules.PatternFor(documentType);
            if (perCounter)
            {
                foreach (var c in counters)
                    plan.Add(Start(s, branch, today, rows.FirstOrDefault(n => n.CounterId == c.Id
                        && n.DocumentType == documentType), c.Id, c.Code, documentType,
                        pattern, rules.Digits, rules.Restart));
            }
            else if (counters.Count > 0)
                plan.Add(Start(s, branch, today, rows.FirstOrDefault(n => n.CounterId is null
                    && n.DocumentType == documentType), null, counters[0].Code, documentType,
                    pattern, rules.Digits, rules.Restart));
        }
        foreach (var documentType in new[]
            { "purchase", "supplier_return", "supplier_payment" })
        {
            plan.Add(Start(s, branch, today, rows.FirstOrDefault(n => n.CounterId is null
                && n.DocumentType == documentType), null, string.Empty, documentType,
                purchases.PatternFor(documentType), purchases.Digits, purchases.Restart));
        }
        // Any other series with no pattern keeps its fixed prefix and goes on
        // from where it stands.
        foreach (var n in rows.Where(n => n.Format is null
            && !n.DocumentType.StartsWith("sku.", StringComparison.Ordinal)
            && n.DocumentType is not ("sale" or "return"
                or "purchase" or "supplier_return" or "supplier_payment")))
        {
            var prefix = n.Prefix;
            var one = new SeriesPlan
            {
                Row = n, CounterId = n.CounterId, DocumentType = n.DocumentType,
                Format = null, Period = n.Period, Prefix = prefix,
                CounterCode = n.CounterId is { } cid && allCounters.TryGetValue(cid, out var cc)
                    ? cc.Code : string.Empty,
                Current = n.NextValue, Next = n.NextValue,
                Show = v => $"{prefix}{v:D6}",
            };
            plan.Add(one);
        }
        // Each series goes on past every number known; a restore mark also
        // moves it on to a fresh block.
        foreach (var p in plan)
        {
            var known_max = 0L;
            foreach (var number in known)
            {
                long v;
                var read = p.Pattern is { } pattern
                    ? BillNumberFormat.TryRead(pattern, branch.Code,
                            string.IsNullOrEmpty(p.CounterCode) || !perCounter
                                && p.DocumentType is "sale" or "return"
                                ? null : p.CounterCode, number, out v, out var y, out var m)
                        && BillNumberFormat.InPeriod(p.Period, y, m)
                    : BillNumberFormat.TryReadFixed(p.Prefix, number, out v);
                if (read) known_max = Math.Max(known_max, v);
            }
            p.Next = Math.Max(p.Current, known_max + 1);
            if (mode == Mark && !Unmarked(p.DocumentType))
            {
                var block = Numbering.Block(p.Digits);
                var day = Math.Max(p.Current - 1, known_max);
                // Start just past a block boundary at least half a block beyond
                // every number known, and no lower than this restore's mark.
                p.Next = Math.Max(p.Next, Math.Max((day + block / 2) / block + 1, mark) * block + 1);
            }
        }
        return new Plan(plan, mark);
    }

    /// <summary>Where a series stands under today's pattern and period.</summary>
    private static SeriesPlan Start(
        StoreSettings s, Branch branch, DateOnly today,
        NumberSeries? row, Guid? counterId, string counterCode, string documentType,
        string pattern, int digits, string restart)
    {
        var format = $"{pattern}|{restart}";
        var period = BillNumberFormat.PeriodKey(restart, today);
        var current = row is not null && row.Format == format && row.Period == period
            ? row.NextValue : Numbering.Start(s, period, digits, true);
        return new SeriesPlan
        {
            Row = row, CounterId = counterId, DocumentType = documentType,
            Format = format, Period = period, Pattern = pattern,
            CounterCode = counterCode, Digits = digits, Current = current, Next = current,
            Prefix = BillNumberFormat.Around(pattern,
                branch.Code, counterCode,
                today).Item1,
            Show = v => BillNumberFormat.Format(pattern,
                branch.Code, counterCode, today, v, digits),
        };
    }

    /// <summary>The answer body: the counters with both plans, the recovery and the warnings.</summary>
    private async Task<RestoreFinishDto> DescribeAsync(
        StoreSettings s, Plan typed, Plan mark, int cloudNumbers, string? cloudNote,
        CancellationToken ct)
    {
        var counters = await _db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId && c.IsActive).OrderBy(c => c.Code).ToListAsync(ct);
        var perCounter = BillNumberRules.Of(s).Scope == "counter";
        var branchCode = await _db.Branches.AsNoTracking()
            .Where(b => b.Id == s.BranchId).Select(b => b.Code).SingleAsync(ct);
        var today = _clock.BusinessDate(_clock.UtcNow);
        var items = new List<RestoreCounterDto>();
        foreach (var c in counters)
        {
            string NextOf(Plan plan, string documentType)
            {
                var p = plan.Series.FirstOrDefault(x => x.DocumentType == documentType
                    && (perCounter ? x.CounterId == c.Id : x.CounterId is null));
                if (p is null) return string.Empty;
                var rules = BillNumberRules.Of(s);
                return BillNumberFormat.Format(rules.PatternFor(documentType), branchCode,
                    c.Code, today, p.Next, rules.Digits);
            }
            var lastBill = await LastAsync(c.Id, "sale", ct);
            var lastReturn = await LastAsync(c.Id, "return", ct);
            items.Add(new RestoreCounterDto(c.Id, c.Code, c.Name, lastBill, lastReturn,
                NextOf(typed, "sale"),
                NextOf(typed, "return"),
                NextOf(mark, "sale"),
                NextOf(mark, "return"),
                lastBill is not null));
        }
        var warnings = new List<string>();
        if (s.RestoreFinishPending)
        {
            warnings.Add("Nothing that takes a number (a bill, a return, a shift, a purchase, " +
                "a payment, an expense) is made until the restore is finished.");
            if (BackupWasPaired(s) && !s.IsPaired && s.RecoveryState is null)
                warnings.Add("Pair this PC with PriveLio Cloud again (Sync & FBR, with the " +
                    "handover code), then recover what the old PC sent after the backup.");
        }
        var pending = s.RestoreFinishPending;
        var paired_in_file = BackupWasPaired(s);
        var paired_now = s.IsPaired;
        var link = s.CloudUrl;
        return new RestoreFinishDto(pending, paired_in_file, paired_now, link,
            await RecoveryOfAsync(s, ct), items, cloudNumbers, cloudNote,
            s.RestoreMark, s.RestoreMark + 1,
            s.RestoreFinishedAtUtc, s.RestoreFinishedBy, s.RestoreFinishedHow, warnings);
    }

    internal async Task<RestoreRecoveryDto> RecoveryOfAsync(StoreSettings s, CancellationToken ct)
    {
        // The bounded list keeps the panel responsive on a shop paired a long
        // time (counts live on the settings row, not on the stored items).
        var items = await _db.RecoveryItems.AsNoTracking()
            .OrderBy(i => i.Sequence).Take(500).ToListAsync(ct);
        return new RestoreRecoveryDto(
            s.RecoveryState, s.RecoveryStartedAtUtc, s.RecoveryFinishedAtUtc,
            s.RestoredOutboxMax ?? 0, s.RecoveredThroughSequence, s.OutboxSequenceFloor,
            s.RecoveryApplied, s.RecoveryListed, s.RecoveryNote, s.RecoveryBy,
            items.Select(i => new RecoveryItemDto(i.Id, i.Sequence, i.EventType, i.Number,
                i.BusinessDate, i.OccurredAtUtc, i.Summary, i.Reason,
                i.HandledAtUtc, i.HandledBy)).ToList());
    }
}
