using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>What a customer's open balance says about adding one more charge (KF-023).</summary>
/// <remarks>
/// <para>
/// <see cref="KhataCheck.BlockedBy"/> names the reason that blocks, and the reasons carry the amounts,
/// the limit and the oldest bill so the cashier can take cash today and let the records answer later.
/// </para>
/// </remarks>
public sealed record KhataCheck(
    string CustomerName,
    decimal Balance,
    decimal Limit,
    decimal OnAccount,
    decimal? OverBy,
    int? OverdueDays,
    int? AllowedDays,
    string? OldestNumber,
    DateOnly? OldestDate,
    string Rule,
    IReadOnlyList<string> Reasons,
    string BlockedBy)
{
    public const string Allow = "allow";
    public const string OverLimit = "over_limit";
    public const string Overdue = "overdue";

    /// <summary>Plain words: why, how much over, how old (KF-024).</summary>
    /// <remarks>Rs with two decimals and thousands separators, whether the amount is three figures or millions.</remarks>
    public string Words
    {
        get
        {
            List<string> sentences = [];
            if (OverBy is { } over)
            {
                sentences.Add($"{CustomerName} owes Rs {Rs(Balance)}. Their limit is Rs {Rs(Limit)}. This bill puts Rs {Rs(OnAccount)} on khata: " +
                              $"Rs {Rs(over)} over the limit.");
            }

            if (OverdueDays is { } days)
            {
                sentences.Add($"{CustomerName}'s oldest unpaid bill, {OldestNumber} of {OldestDate:dd-MM-yyyy}, is {days} days old; {AllowedDays} {(AllowedDays == 1 ? "day is" : "days are")} given.");
            }

            return string.Join(' ', sentences);
        }
    }

    private static string Rs(decimal amount) => amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The same figures, machine-named, for the conflict body and the audit trail.</summary>
    public Dictionary<string, object?> Details() => new()
    {
        ["balance"] = Balance,
        ["limit"] = Limit,
        ["requested"] = OnAccount,
        ["over"] = OverBy,
        ["overdueDays"] = OverdueDays,
        ["allowedDays"] = AllowedDays,
        ["oldestBill"] = OldestNumber,
        ["oldestBillDate"] = OldestDate,
        ["reasons"] = string.Join(',', Reasons),
        ["rule"] = Rule,
    };
}

/// <summary>Reads one customer's open balance, oldest charge and limit for <see cref="KhataCheck"/>.</summary>
/// <remarks>
/// "The oldest unpaid bill" is recomputed with the same FIFO the statement uses
/// (<see cref="OpenItems.Allocate(System.Collections.Generic.IEnumerable{OpenItems.Posting}, System.Collections.Generic.IReadOnlyList{OpenItems.Chosen})"/>):
/// what remains of each charge once the chosen allocations are taken off, oldest first.
/// </remarks>
public static class KhataRules
{
    /// <summary>The open balance, limit and "more allowed?" for one customer (<see cref="CustomerGroupService.CreditAsync"/>).</summary>
    /// <remarks>
    /// <para>The limit test (KF-023): the charge is over the limit when the balance plus this bill exceeds the limit; no limit counts as zero.</para>
    /// <para>The overdue test (KF-023): the oldest unpaid charge is overdue when its age in days exceeds the customer's credit days, or the
    /// store's overdue days when the customer has none.</para>
    /// </remarks>
    public static async Task<KhataCheck> CheckAsync(
        IStoreDb db,
        Guid tenantId,
        Customer customer,
        decimal onAccount,
        KhataSettingsDto rules,
        DateOnly today,
        CancellationToken ct,
        decimal? balance = null,
        CustomerCredit? credit = null)
    {
        credit ??= await CustomerGroupService.CreditAsync(db, customer, ct);
        decimal limit = credit.Limit ?? 0m;

        // The postings are read when the balance is not given or the overdue check needs them.
        IReadOnlyList<OpenItems.Posting>? posted = balance is null || rules.Overdue != "off"
            ? await OpenItems.PostingsAsync(db, tenantId, PartyType.Customer, customer.Id, ct)
            : null;
        decimal owed = balance ?? posted!.Sum(p => p.Amount);

        var over = owed + onAccount > limit ? owed + onAccount - limit : (decimal?)null;

        int? overdueDays = null;
        int? allowed = null;
        OpenItems.Charge? oldest = null;
        if (rules.Overdue != "off")
        {
            // No per-customer credit days falls back to the store rule (KF-023).
            int? days = credit.Days ?? rules.OverdueDays;
            if (days is { } tolerance)
            {
                allowed = tolerance;

                // The oldest charge with anything still due: what remains of each charge once the chosen allocations are taken off, oldest
                // first, ties broken by when the bill was posted (the statement resolves its rows the same way).
                IReadOnlyList<OpenItems.Chosen> chosen = await OpenItems.ChosenAsync(db, tenantId, PartyType.Customer, customer.Id, ct);
                oldest = OpenItems.Allocate(posted!, chosen)
                    .Where(c => c.Due > 0m)
                    .OrderBy(c => c.Date).ThenBy(c => c.PostedAtUtc)
                    .FirstOrDefault();

                if (oldest is not null)
                {
                    int age = today.DayNumber - oldest.Date.DayNumber;
                    if (age > tolerance)
                    {
                        overdueDays = age;
                    }
                }
            }
        }

        var reasons = new List<string>();
        var firedRules = new List<string>();
        string blockedBy = string.Empty;
        if (over is not null)
        {
            reasons.Add(KhataCheck.OverLimit);
            firedRules.Add(rules.OverLimit);
            blockedBy = rules.OverLimit == "block" ? KhataCheck.OverLimit : blockedBy;
        }

        if (overdueDays is not null)
        {
            reasons.Add(KhataCheck.Overdue);
            firedRules.Add(rules.Overdue);
            blockedBy = blockedBy.Length == 0 && rules.Overdue == "block" ? KhataCheck.Overdue : blockedBy;
        }

        // block > approval > warn > allow, whichever rule fired (KF-022..024).
        string rule = firedRules.Contains("block") ? "block" :
                           firedRules.Contains("approval") ? "approval" :
                           firedRules.Contains("warn") ? "warn" : KhataCheck.Allow;

        return new KhataCheck(
            customer.Name,
            owed,
            limit,
            onAccount,
            over,
            overdueDays,
            overdueDays is null ? null : allowed,
            overdueDays is null ? null : oldest!.Number,
            overdueDays is null ? null : oldest!.Date,
            rule,
            reasons,
            blockedBy);
    }
}
