using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Dev-only headless screenshot harness. Dispatches by tab key inside
/// SnapshotTabAsync (one big switch), so the dispatcher logic and the
/// per-section read/assign glue live together.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>
    /// Load one settings tab into <see cref="ShellViewModel.Settings"/>.
    /// Returns false when the key is unknown. Each branch fetches its
    /// own section DTO and assigns into the matching observable group
    /// so the modal can render real values, not constructor defaults.
    /// </summary>
    public static async Task<bool> SnapshotTabAsync(StoreApi api, ShellViewModel shell, string key)
    {
        var settings = shell.Settings;
        switch (key.ToLowerInvariant())
        {
            case "barcode":
                {
                    var s = await api.GetBarcodeRulesAsync();
                    if (s is not null) settings.Barcode.Apply(s);
                    break;
                }
            case "items":
                {
                    var s = await api.GetItemDefaultsAsync();
                    if (s is not null) settings.Items.Apply(s);
                    break;
                }
            case "expiry":
                {
                    var s = await api.GetExpirySettingsAsync();
                    if (s is not null) settings.Expiry.Apply(s);
                    break;
                }
            case "buying":
                {
                    var s = await api.GetBuyingSettingsAsync();
                    if (s is not null) settings.Buying.Apply(s);
                    break;
                }
            case "purchasenumber":
                {
                    var s = await api.GetPurchaseNumberSettingsAsync();
                    if (s is not null) settings.PurchaseNumber.Apply(s);
                    break;
                }
            case "transfer":
                {
                    var s = await api.GetTransferSettingsAsync();
                    if (s is not null) settings.Transfer.Apply(s);
                    break;
                }
            case "businessday":
                {
                    var s = await api.GetBusinessDaySettingsAsync();
                    if (s is not null) settings.BusinessDay.Apply(s);
                    break;
                }
            case "document":
                {
                    var s = await api.GetDocumentSettingsAsync();
                    if (s is not null) settings.Document.Apply(s);
                    break;
                }
            case "hours":
                {
                    var s = await api.GetOpeningHoursAsync();
                    if (s is not null) settings.OpeningHours.Apply(s);
                    break;
                }
            default:
                return false;
        }
        return true;
    }
}
