/*
 * Turns payment-gateway data objects into display rows for a gateways screen, one row type per
 * kind of object: running totals, unsettled payments, settlements and webhook notices. Each row
 * holds its object and computes its text and tone strings afresh on every read. UnsettledRow
 * reuses the day wording from GatewayTotalsRow. UnsettledRow alone has changeable state: a tick
 * box for matching the payment to a slip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One gateway's running picture.</summary>
public sealed record GatewayTotalsRow(GatewayProviderTotalsDto Totals)
{
    public string Name => Totals.ProviderName;

    public bool IsTest => Totals.IsTest;

    public string ToArriveText => $"Rs {Totals.ToArrive:#,##0.00}";

    /// <summary>
    /// With no unsettled payments the amount and refunds are hidden; otherwise refunds appear only
    /// when positive, e.g. 2 payments, 1500 and refunds 200 give "2 payment(s), Rs 1,500.00, less
    /// refunds Rs 200.00".
    /// </summary>
    public string UnsettledText => Totals.UnsettledCount == 0
        ? "Every payment settled"
        : $"{Totals.UnsettledCount} payment(s), Rs {Totals.UnsettledAmount:#,##0.00}"
          + (Totals.RefundsPending > 0 ? $", less refunds Rs {Totals.RefundsPending:#,##0.00}" : string.Empty);

    /// <summary>
    /// A missing OldestDays counts as 0, so it reads "today".
    /// </summary>
    public string OldestText =>
        Totals.OldestPaidOn is { } oldest
            ? $"Oldest paid {oldest:dd-MM-yyyy} ({Ago(Totals.OldestDays.GetValueOrDefault())})"
            : "Nothing waiting";

    public string SettledText => Totals.Settlements == 0
        ? "No settlement yet"
        : $"{Totals.Settlements} settlement(s): Rs {Totals.SettledNet:#,##0.00} paid in, fees Rs {Totals.Fees:#,##0.00}"
          + (Totals.WithDifferences > 0 ? $"; {Totals.WithDifferences} with differences" : string.Empty);

    /// <summary>
    /// Negative counts fall to the last branch, e.g. -2 gives "-2 days".
    /// </summary>
    internal static string Days(int days) => days switch
    {
        0 => "today",
        1 => "1 day",
        _ => $"{days} days",
    };

    /// <summary>
    /// Zero is handled here so it never reads "today ago"; 5 gives "5 days ago".
    /// </summary>
    internal static string Ago(int days) => days == 0 ? "today" : Days(days) + " ago";
}

/// <summary>One captured payment, with a tick box for matching it to a slip.</summary>
public sealed partial class UnsettledRow : ObservableObject
{
    public UnsettledRow(UnsettledPaymentDto payment) => Payment = payment;

    public UnsettledPaymentDto Payment { get; }

    public string AmountText => $"Rs {Payment.Amount:#,##0.00} · {Fmt.Tender(Payment.Tender)}";

    public string ReferenceText => Payment.ProviderReference ?? "no reference";

    public string BillText => Payment.SaleNumber is null
        ? "On no bill (Online payments)"
        : "Bill " + Payment.SaleNumber;

    public string AgeText => "Paid " + GatewayTotalsRow.Ago(Payment.AgeDays);

    /// <summary>
    /// Seven days or more is danger, three to six is warning, and anything lower, negative
    /// included, is muted.
    /// </summary>
    public string AgeTone => Payment.AgeDays switch { >= 7 => "danger", >= 3 => "warning", _ => "muted" };

    /// <summary>
    /// Null when the refund is zero or negative, so there is no text to show.
    /// </summary>
    public string? RefundText => Payment.RefundToDeduct > 0m ? $"Rs {Payment.RefundToDeduct:#,##0.00} refunded" : null;

    public string GatewayText => GatewayProviders.ShortName(Payment.Provider) + (Payment.IsTest ? " · no real money" : string.Empty);

    /// <summary>
    /// The toolkit generates an IsPicked property with change notification from this field, which
    /// is why the class is partial.
    /// </summary>
    [ObservableProperty] private bool _isPicked;
}

/// <summary>One block of money a gateway has paid our account.</summary>
public sealed record SettlementRow(GatewaySettlementDto Settlement)
{
    public string Title => $"{Settlement.Number} · {GatewayProviders.ShortName(Settlement.Provider)} {Settlement.Reference}";

    /// <summary>
    /// The account name is shown when present, else the account code.
    /// </summary>
    public string WhenText => $"Paid out {Settlement.SettlementDate:dd-MM-yyyy} into {Settlement.MoneyAccount ?? Settlement.MoneyAccountCode} · posted by {Settlement.StaffName}";

    public string NetText => $"Rs {Settlement.Net:#,##0.00}";

    public string FeeText => $"gross Rs {Settlement.Gross:#,##0.00}, fee Rs {Settlement.Fee:#,##0.00}, tax Rs {Settlement.FeeTax:#,##0.00}";

    /// <summary>
    /// Any one of the three signals is enough to flag the settlement.
    /// </summary>
    public bool HasDifference => Settlement.Difference != 0m || Settlement.ManualMatches > 0 || Settlement.UnmatchedLines > 0;

    /// <summary>
    /// Absent parts are dropped before joining, e.g. no difference, 2 by hand and 1 unmatched give
    /// "2 matched by hand · 1 line(s) with no payment".
    /// </summary>
    public string? DifferenceText => HasDifference
        ? string.Join(" · ", new[]
        {
            Settlement.Difference != 0m ? $"Difference Rs {Settlement.Difference:#,##0.00}: {Settlement.DifferenceReason}" : null,
            Settlement.ManualMatches > 0 ? $"{Settlement.ManualMatches} matched by hand" : null,
            Settlement.UnmatchedLines > 0 ? $"{Settlement.UnmatchedLines} line(s) with no payment" : null,
        }.Where(x => x is not null))
        : null;

    /// <summary>
    /// A reversed settlement shows as reversed even if it also has differences.
    /// </summary>
    public string StatusText => Settlement.Status == "reversed" ? "Reversed" : HasDifference ? "With differences" : "Posted";

    public string StatusTone => Settlement.Status == "reversed" ? "muted" : HasDifference ? "warning" : "success";
}

/// <summary>One line in the Webhooks register.</summary>
public sealed record NoticeRow(GatewayNoticeDto Notice)
{
    /// <summary>
    /// Types not listed show as the raw type string, and the amount is added only when the notice
    /// carries one.
    /// </summary>
    public string Title => (Notice.Type switch
    {
        "payment.paid" => "Paid",
        "payment.failed" => "Failed",
        "payment.refunded" => "Refunded",
        _ => Notice.Type,
    }) + (Notice.Amount is { } amount ? $" · Rs {amount:#,##0.00}" : string.Empty)
      + " · " + GatewayProviders.ShortName(Notice.Provider);

    /// <summary>
    /// A null transaction reference is left out, and the UTC receive time is shown in local time.
    /// </summary>
    public string DetailText => string.Join(" · ", new[]
    {
        Notice.TransactionReference,
        Notice.RefundReference is null ? null : "refund " + Notice.RefundReference,
        $"received {Notice.ReceivedAtUtc.ToLocalTime():dd-MM-yyyy HH:mm}",
    }.Where(x => x is not null));

    public string StatusText => Notice.Status switch
    {
        "applied" => "Applied",
        "duplicate" => "Already so",
        "unknown_intent" => "No payment here",
        "ignored" => "Not needed",
        "conflict" => "Check it",
        _ => Notice.Status,
    };

    /// <summary>
    /// A duplicate is treated as good as applied; ignored and any unlisted status are muted.
    /// </summary>
    public string StatusTone => Notice.Status switch
    {
        "applied" or "duplicate" => "success",
        "unknown_intent" or "conflict" => "danger",
        _ => "muted",
    };

    public string? Note => Notice.Detail;
}
