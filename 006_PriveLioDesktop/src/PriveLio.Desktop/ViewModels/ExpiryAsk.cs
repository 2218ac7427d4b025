using System.Text.Json;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The shared handling of a sale refused because an item is past its expiry date: the card that lets the cashier sell it
/// anyway, and the manager approval asked for when the cashier may not.</summary>
public static class ExpiryAsk
{
    /// <summary>The permission that lets a cashier sell expired lines.</summary>
    public const string Permission = "sale.expired_override";

    /// <summary>The approval action asked of a manager for an expired sale.</summary>
    public const string ApprovalAction = "sale_expired";

    /// <summary>Whether a sale came back because a line carried a past expiry date: the items ride in the envelope's details.</summary>
    public static bool IsWarning(ApiException ex) => ex.Code == "expiry.warning";

    /// <summary>Whether the cashier was refused because their role has no sale.expired_override: the one fact that moves the sell
    /// half of this ask to a manager.</summary>
    public static bool NeedsManager(ApiException ex) => ex.Code == "auth.permission_denied" && ex.Field("permission") == Permission;

    /// <summary>The blocked items, read from the Details the envelope arrived with.</summary>
    public static IReadOnlyList<ExpiredItemDto> Items(ApiException ex)
        => ex.Error.Details.TryGetValue("items", out var value)
            && value is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Array } element
                && element.Deserialize<List<ExpiredItemDto>>(ApiJson.Options) is { } items
                    ? items
                    : [];

    /// <summary>One card fact per blocked item: its name, then its expired quantity in its base unit and the date it expired on.</summary>
    public static IReadOnlyList<KhataFact> Facts(ApiException ex)
        => [.. Items(ex).Select(i => new KhataFact(i.Name, $"{i.ExpiredQty.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture)} {i.BaseUnitCode} expired on {i.ExpiredOn:dd-MM-yyyy}"))];

    /// <summary>The yes/no card for an expiry warning; true only when the cashier sells it anyway.</summary>
    public static Task<bool> ConfirmAsync(ShellViewModel shell, ApiException ex)
        => shell.ShowDialogAsync(new CheckFirstDialogViewModel(
            "Expired stock: check the pack",
            ex.Message,
            Facts(ex),
            "Selling it anyway is recorded with your name. The amount is the expired stock lots on hand.",
            "Sell it anyway"));

    /// <summary>Sells-it-anyway for a cashier without sale.expired_override: asks a manager to approve a sale_expired request that
    /// carries the sale's command id and the blocked products. Answers the approval's id, or null when none was given.</summary>
    public static async Task<Guid?> ManagerAsync(
        ShellViewModel shell, StoreApi api, ApiException ex, Guid commandId)
        => (await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(
                ApprovalAction,
                [Permission],
                Guid.Empty,
                string.Empty,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                new SaleExpiredApprovalInput(commandId, [.. Items(ex).Select(i => i.ProductId)])),
            ex.Message.Replace(" A manager can approve this bill.", string.Empty, StringComparison.Ordinal)))?.Id;
}
