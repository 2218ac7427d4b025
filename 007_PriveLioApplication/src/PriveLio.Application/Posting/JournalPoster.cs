using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>Turns a balanced <see cref="JournalDraft"/> into a numbered, stamped journal entry.</summary>
public sealed class JournalPoster(IStoreDb db, Numbering numbering, IClock clock)
{
    /// <summary>When a caller carries a moment that is nearer to the real event than the DB write — the sale's
    /// pre-IO <c>occurredAt</c>, or an idempotent replay's pinned continuity moment — the entry is stamped at
    /// that instant instead of now.  The books must agree with the invoice and the preview, and the silent
    /// writer's transaction starts after its long print I/O; close or counters between those instants would
    /// otherwise re-file a past sale into a later week or day.</summary>
    public DateTime? At { get; set; }

    public async Task<JournalEntry> PostAsync(Actor actor, DateOnly businessDate, string sourceType, Guid sourceId,
                                              string sourceNumber, string memo, JournalDraft draft, CancellationToken ct)
    {
        draft.EnsureBalanced();

        // A closed day takes no postings: no back-dating, no late sale, no correction until it is reopened.
        var closedThrough = await db.StoreSettings.AsNoTracking().Select(s => s.BooksClosedThrough).SingleAsync(ct);
        if (closedThrough is { } d && businessDate <= d)
            throw new DomainException("period.locked",
                $"The books are closed through {d:dd-MM-yyyy}. Nothing can be posted on {businessDate:dd-MM-yyyy}; "
                + "post it on a later date or ask the owner to reopen the period.",
                new Dictionary<string, object?> { ["closedThrough"] = d, ["businessDate"] = businessDate });

        var accounts = await db.Accounts.AsNoTracking().Where(a => a.TenantId == actor.TenantId)
            .ToDictionaryAsync(a => a.Code, ct);

        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
        var entry = new JournalEntry
        {
            Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
            // Journal numbers share the counter and the per-store prefix that invoices use.
            Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "journal", branch.Code + "-JV", ct),
            BusinessDate = businessDate, PostedAtUtc = At ?? clock.UtcNow,
            SourceType = sourceType, SourceId = sourceId, SourceNumber = sourceNumber,
            Memo = memo, StaffId = actor.StaffId
        };

        var no = 0;
        foreach (var l in draft.Lines)
        {
            if (!accounts.TryGetValue(l.AccountCode, out var account))
                throw new DomainException("journal.unknown_account", $"Account {l.AccountCode} is missing from the chart of accounts.");

            entry.Lines.Add(new JournalLine
            {
                Id = Ids.New(), EntryId = entry.Id, LineNo = ++no,
                AccountId = account.Id, AccountCode = account.Code,
                Debit = l.Debit, Credit = l.Credit,
                PartyType = l.PartyType, PartyId = l.PartyId,
                ShiftId = l.ShiftId, Tender = l.Tender
            });
        }

        db.JournalEntries.Add(entry);
        return entry;
    }
}
