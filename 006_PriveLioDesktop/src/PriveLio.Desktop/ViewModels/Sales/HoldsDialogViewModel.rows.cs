using System;
using System.Collections.Generic;
using System.Linq;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using static PriveLio.Desktop.Services.CartStore;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The read-only face of one held bill: the store's copy when there is one, else this till's own local copy.
/// </summary>
public sealed class HeldBillRow(
    HeldBillDto? bill, Cart? local, Guid tillCounterId, bool anyCounter, bool resumesHere, string? walkInName, Guid? onThisTill)
{
    public HeldBillDto? Bill { get; } = bill;
    public Cart? Local { get; } = local;
    public Guid Id => Bill?.Id ?? Local!.Id;
    public string Customer => Bill?.CustomerName ?? Local?.CustomerName ?? walkInName!;
    public string? Note => Bill?.Note ?? Local?.Note;
    public bool HasNote => Note is not null;
    private IReadOnlyList<string> Titles => Bill?.Lines.Select(l => l.Title).ToList() ?? Local!.Lines.Select(l => l.Title).ToList();
    public string Items
    {
        get
        {
            IReadOnlyList<string> t = Titles;
            string head = string.Join(", ", t.Take(2).Select(BidiText.Safe));
            return $"{t.Count} {(t.Count == 1 ? "line" : "lines")} · {head}" + (t.Count > 2 ? $" and {t.Count - 2} more" : string.Empty);
        }
    }
    public decimal? Value => Bill?.Value ?? Local?.Total;
    public string ValueText => Value is { } v ? $"Rs {v:#,##0.00}" : "—";
    public bool IsWholesale => (Bill?.PriceTier ?? Local?.PriceTier) is PriceTierDto.Wholesale;

    public string HeldText => Bill is { } b
        ? $"{b.CounterCode} · {b.HeldBy} · {When(b.HeldAtUtc)}"
        : "This till · " + When(Local!.SavedAtUtc);

    /// <summary>A bill being finished at another till right now.</summary>
    public bool BusyElsewhere => Bill?.Claim is { } c && c.CounterId != tillCounterId;

    /// <summary>This till is already ringing this bill up.</summary>
    public bool OnThisTill => onThisTill == Id;

    /// <summary>Where the bill stands, in words: on this till, being finished at another till, kept on this till only, or when the shop's rule discards it.</summary>
    public string? Status => OnThisTill ? "On this till now"
        : Bill?.Claim is { } claim && claim.CounterId != tillCounterId
            ? $"Being finished at {claim.CounterCode} by {claim.StaffName} since {When(claim.SinceUtc)}"
            : Local is not null ? "On this till only: handed to the store PC when it answers"
            : Bill?.DiscardsAtUtc is { } discards ? $"Discarded by the shop's rule at {When(discards)}" : null;

    public string StatusTone => BusyElsewhere ? "warning" : "info";
    public bool CanResume => resumesHere && !BusyElsewhere && !OnThisTill;
    public bool CanDiscard => Bill is not null && !BusyElsewhere && !OnThisTill;
    public bool CanMove => Bill is not null && anyCounter && !BusyElsewhere && !OnThisTill;

    public static string When(DateTime utc)
    {
        string t = Fmt.LocalTime(utc);
        string today = Fmt.LocalTime(DateTime.UtcNow);
        return t[..10] == today[..10] ? t[^5..] : t[..5] + " " + t[^5..];
    }
}
