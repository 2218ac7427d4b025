using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One labelled figure shown in the khata warning.
/// </summary>
public sealed record KhataFact(string Label, string Value);

/// <summary>
/// The till tried to put this bill on the customer's credit and the
/// shop's rules say to make sure they want to.
/// </summary>
public sealed partial class KhataWarningDialogViewModel(
    string message,
    IReadOnlyList<KhataFact> facts) : DialogViewModel
{
    public override string Title => "Khata: check before you go on";
    public override double Width => 520;

    public string Message { get; } = message;
    public IReadOnlyList<KhataFact> Facts { get; } = facts;
    public string Footnote => "Putting it on khata anyway is recorded on the bill with your name.";

    public string ConfirmText => "Put it on khata";

    [RelayCommand]
    private void Confirm() => Complete();
}

/// <summary>
/// Asks the saler, or a manager, before a bill goes on a customer's credit.
/// </summary>
public static class KhataAsk
{
    public const string Permission = "sale.credit_override";
    public const string ApprovalAction = "sale_credit";

    /// <summary>Needs the saler to be told, and the answer weighed.</summary>
    /// <remarks>
    /// Keyed off the stable error code rather than the wording.
    /// </remarks>
    public static bool IsWarning(ApiException ex) => ex.Code == "credit.warning";

    /// <summary>
    /// Refused for want of the credit override permission, so a manager
    /// has to approve the bill.
    /// </summary>
    public static bool NeedsManager(ApiException ex) =>
        ex.Code == "auth.permission_denied" && ex.Field("permission") == Permission;


    private static decimal? Amount(ApiException ex, string field) => Parse.Decimal(ex.Field(field));

    private static string Rs(decimal amount) => "Rs " + amount.ToString("#,##0.00", CultureInfo.InvariantCulture);

    public static IReadOnlyList<KhataFact> Facts(ApiException ex)
    {
        List<KhataFact> facts = [];

        if (Amount(ex, "balance") is { } balance)
            facts.Add(new("Owes now", Rs(balance)));
        if (Amount(ex, "requested") is { } onAccount)
            facts.Add(new("This bill puts on khata", Rs(onAccount)));
        if (Amount(ex, "limit") is { } limit)
            facts.Add(new("Credit limit", Rs(limit)));
        if (Amount(ex, "over") is { } over)
            facts.Add(new("Over the limit by", Rs(over)));

        // The oldest unpaid bill, with its age and the days allowed when known.
        if (ex.Field("overdueDays") is { Length: > 0 } days
            && ex.Field("oldestBill") is { Length: > 0 } oldest)
        {
            string allowed = ex.Field("allowedDays") is { Length: > 0 }
                ? $" ({ex.Field("allowedDays")} given)"
                : string.Empty;

            facts.Add(new("Oldest unpaid bill", $"{oldest}, {days} days old{allowed}"));
        }

        return facts;
    }

    /// <returns><c>true</c> when the saler still wants to go ahead.</returns>
    public static Task<bool> ConfirmAsync(ShellViewModel shell, ApiException ex) =>
        shell.ShowDialogAsync(new KhataWarningDialogViewModel(ex.Message, Facts(ex)));

    public static async Task<Guid?> ManagerAsync(
        ShellViewModel shell,
        StoreApi api,
        ApiException ex,
        Guid commandId,
        Guid customerId,
        decimal onAccount)
    {
        string why = ex.Message.Replace(" A manager can approve this bill.", string.Empty, StringComparison.Ordinal);

        SaleCreditApprovalInput input = new(commandId, customerId, onAccount);

        CreateApprovalRequest request = new(
            ApprovalAction,
            [Permission],
            default,
            string.Empty,
            null, null, null, null, null,
            input);

        ApprovalDto? approval = await ManagerApproval.AskAsync(shell, api, request, why);

        return approval?.Id;
    }

    /// <summary>
    /// What is about to happen when the bill takes the customer over
    /// their limit. <c>null</c> when nothing is over.
    /// </summary>
    public static string? Notice(CustomerDto? customer, decimal onAccount, KhataSettingsDto? rules)
    {
        Decimal? limit = customer?.LimitInForce;

        if (limit is not { } cap || onAccount <= decimal.Zero || customer!.Balance + onAccount <= cap)
            return null;

        decimal over = customer.Balance + onAccount - cap;

        string outcome = rules?.OverLimit switch
        {
            "warn" => "you will be asked to confirm.",
            "approval" => "a manager's approval will be needed.",
            _ => "this shop does not allow it.",
        };

        return $"This takes {customer.Name} {Rs(over)} over their limit: {outcome}";
    }
}
