using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Domain.Accounting;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>Publishes each business day's revenue and expense totals through the outbox whenever that day's content changes.</summary>
/// <remarks>
/// A day is picked when its journal count differs from what was last sent, and it is
/// queued only when the hash of its account totals differs too. The last hash and
/// version of each day are kept in memory and read back off the outbox at startup.
/// </remarks>
public sealed class LedgerDaySummaries(
    IStoreDb db,
    Outbox outbox,
    PriveLio.Domain.Common.IClock clock,
    UnitOfWork uow,
    LedgerSummaryMemory memory)
{
    /// <summary>How long after a day was last sent before it is sent again.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(2);

    /// <summary>A full confirmation pass runs this often.</summary>
    public static readonly TimeSpan FullCheckEvery = TimeSpan.FromMinutes(10);

    public const string EventType = "ledger.day_summary";
    public const string AggregateType = "ledger_day";

    /// <summary>Most days queued in one pass.</summary>
    public const int MaxDaysPerRound = 92;

    /// <summary>The face an empty day has. A day with no journals needs nothing sent, and saying so knowingly is what stops it being sampled again and again.</summary>
    private static readonly string EmptyHash = ContentHash([]);

    /// <summary>Runs one pass; returns how many days it queued.</summary>
    public async Task<int> PublishIfChangedAsync(CancellationToken ct, bool now = false)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is not { IsPaired: true }) return 0;

        var at = clock.UtcNow;
        memory.Days ??= await ReadSentAsync(s.BranchId, ct);
        var journals = await db.JournalEntries.CountAsync(e => e.TenantId == s.TenantId, ct);

        // Nothing written since the last look means nothing to do. `now` asks anyway,
        // and the periodic full pass re-checks even when the count agrees.
        var full = memory.LastFullCheckUtc is not { } last || at - last >= FullCheckEvery || at < last;
        if (!now && !full && !memory.Backlog && memory.JournalCount == journals) return 0;

        var days = await db.JournalEntries.AsNoTracking().Where(e => e.TenantId == s.TenantId)
            .GroupBy(e => e.BusinessDate)
            .Select(g => new { Date = g.Key, Entries = g.Count() })
            .ToListAsync(ct);

        // Days whose journal count differs from what was last sent; of those, a day sent
        // within the last MinGap waits unless `now` asks for it.
        var changed = days
            .Where(d => !memory.Days.TryGetValue(d.Date, out var old) || old.Entries != d.Entries)
            .ToList();
        var pick = changed
            .Where(d => now || !memory.Days.TryGetValue(d.Date, out var old) || at - old.AtUtc >= MinGap || at < old.AtUtc)
            .OrderByDescending(d => d.Date).Take(MaxDaysPerRound).ToList();

        memory.Backlog = pick.Count < changed.Count;
        memory.JournalCount = journals;
        if (full) memory.LastFullCheckUtc = at;
        if (pick.Count == 0) return 0;

        var content = await TotalsAsync(s.TenantId, pick.Select(d => d.Date).ToList(), ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var queue = new List<(DateOnly Date, int Entries, string Hash, int Version, object Payload)>();
        foreach (var d in pick)
        {
            var rows = content.GetValueOrDefault(d.Date) ?? [];
            var hash = ContentHash(rows);
            if (hash == (memory.Days.TryGetValue(d.Date, out var have) ? have.ContentHash : EmptyHash))
            {
                memory.Days[d.Date] = have is not null ? have with { Entries = d.Entries } : new(d.Entries, hash, 0, DateTime.MinValue);
                continue;
            }
            int next = (have?.Version ?? 0) + 1;
            queue.Add((d.Date, d.Entries, hash, next, new
            {
                branchId = s.BranchId, branchCode = branch.Code,
                businessDate = d.Date,
                entries = d.Entries,
                accounts = rows.Select(a => new { code = a.Code, name = a.Name, type = a.Type, debit = a.Debit, credit = a.Credit }).ToList(),
                contentHash = hash, admittedUtc = at,
            }));
        }
        if (queue.Count == 0) return 0;

        await uow.WriteAsync(async () =>
        {
            var actor = CloudChangeService.CloudActor(s, null);
            foreach (var q in queue.OrderBy(q => q.Date))
                await outbox.AddAsync(actor, EventType, AggregateType, DayId(s.BranchId, q.Date), q.Payload, ct, q.Version);
            return true;
        }, ct);
        foreach (var q in queue)
            memory.Days[q.Date] = new(q.Entries, q.Hash, q.Version, at);
        return queue.Count;
    }

    /// <summary>Each day's revenue and expense accounts, totalled from that day's journal lines.</summary>
    public async Task<Dictionary<DateOnly, List<AccountTotal>>> TotalsAsync(Guid tenantId, IReadOnlyCollection<DateOnly> dates, CancellationToken ct)
    {
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.TenantId == tenantId && (a.Type == AccountType.Income || a.Type == AccountType.Expense))
            .ToDictionaryAsync(a => a.Code, ct);
        var codes = accounts.Keys.ToList();
        var lines = await db.JournalLines.AsNoTracking().Where(l => codes.Contains(l.AccountCode))
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == tenantId && dates.Contains(e.BusinessDate)), l => l.EntryId, e => e.Id, (l, e) => new { e.BusinessDate, l.AccountCode, l.Debit, l.Credit })
            .ToListAsync(ct);
        return lines.GroupBy(l => l.BusinessDate).ToDictionary(g => g.Key, g => g.GroupBy(l => l.AccountCode).Select(a => new AccountTotal(a.Key, accounts[a.Key].Name,
                accounts[a.Key].Type == AccountType.Income ? "income" : "expense", a.Sum(l => l.Debit), a.Sum(l => l.Credit))).Where(a => a.Debit != 0 || a.Credit != 0)
            .OrderBy(a => a.Code, StringComparer.Ordinal).ToList());
    }

    public sealed record AccountTotal(string Code, string Name, string Type, decimal Debit, decimal Credit);

    /// <summary>Last face this edge put on each reported day, read back off the outbox so a restart does not re-ship unchanged days.</summary>
    /// <remarks>
    /// Reads this edge's own ledger_day rows - their contentHash and the highest version assigned to each day.
    /// A row with missing or malformed fields is left out.
    /// </remarks>
    async Task<ConcurrentDictionary<DateOnly, LedgerSummaryMemory.Day>> ReadSentAsync(Guid branchId, CancellationToken ct)
    {
        var rows = await db.OutboxEvents.AsNoTracking()
            .Where(e => e.BranchId == branchId && e.EventType == EventType)
            .OrderBy(e => e.Sequence)
            .Select(e => new { e.PayloadJson, e.AggregateVersion, e.OccurredAtUtc })
            .ToListAsync(ct);
        var sent = new ConcurrentDictionary<DateOnly, LedgerSummaryMemory.Day>();
        foreach (var r in rows)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(r.PayloadJson);
                var root = doc.RootElement;
                var date = DateOnly.Parse(root.GetProperty("businessDate").GetString()!, CultureInfo.InvariantCulture);
                sent[date] = new(root.GetProperty("entries").GetInt32(),
                    root.GetProperty("contentHash").GetString() ?? string.Empty,
                    Math.Max(r.AggregateVersion, sent.TryGetValue(date, out var old) ? old.Version : 0), r.OccurredAtUtc);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or FormatException or InvalidOperationException) { }
        }
        return sent;
    }

    /// <summary>A hash of the day's account totals, so a change that keeps the journal count still shows.</summary>
    static string ContentHash(IReadOnlyList<AccountTotal> accounts)
        => RequestHash.OfText(System.Text.Json.JsonSerializer.Serialize(accounts
            .Select(a => new { code = a.Code, name = a.Name, type = a.Type, debit = a.Debit, credit = a.Credit }), ApiJson.Options));

    /// <summary>
    /// One day's ledger_day aggregate id, derived from the branch and the date,
    /// so every process addresses the same day in the same way.
    /// </summary>
    public static Guid DayId(Guid branchId, DateOnly date)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"privelio.ledger_day|{branchId:D}|{date:yyyy-MM-dd}")).AsSpan(0, 16).ToArray();
        hash[7] = (byte)((hash[7] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash);
    }
}
