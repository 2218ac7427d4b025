using System;
using System.Collections.Concurrent;

namespace PriveLio.Application.Sync;

/// <summary>
/// Session-local memory of the shards' <em>living</em> ledger summary:
/// per-day rows, the journal count, the time of the last full check and
/// whether a backlog is pending.
/// </summary>
public sealed class LedgerSummaryMemory
{
    internal ConcurrentDictionary<DateOnly, Day> Days { get; set; }
    internal int? JournalCount { get; set; }
    internal DateTime? LastFullCheckUtc { get; set; }
    internal bool Backlog { get; set; }

    /// <summary>
    /// Drops everything remembered, so the next check starts from a fresh read.
    /// </summary>
    public void Forget()
    {
        Days = null;
        JournalCount = null;
        LastFullCheckUtc = null;
        Backlog = false;
    }

    /// <summary>
    /// One remembered day: its entry count, content hash, version and the time it was read.
    /// </summary>
    internal sealed record Day(int Entries, string ContentHash, int Version, DateTime AtUtc);
}
