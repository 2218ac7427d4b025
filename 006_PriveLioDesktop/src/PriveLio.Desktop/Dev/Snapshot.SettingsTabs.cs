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
    /// Load one settings tab into the open Settings page.
    /// Returns false when the key is unknown. Each branch fetches its
    /// own section DTO and assigns into the matching observable group
    /// so the modal can render real values, not constructor defaults.
    /// </summary>
    public static async Task<bool> SnapshotTabAsync(StoreApi api, ShellViewModel shell, string key)
    {
        var settings = (SettingsViewModel)shell.Page!;
        switch (key.ToLowerInvariant())
        {
            case "barcode":
                {
                    var s = await api.BarcodeRulesAsync();
                    if (s is not null) settings.FillBarcodes(s);
                    break;
                }
            case "items":
                {
                    var s = await api.ItemDefaultsAsync();
                    if (s is not null) settings.FillItemDefaults(s);
                    break;
                }
            case "expiry":
                {
                    var s = await api.ExpirySettingsAsync();
                    if (s is not null) settings.FillExpiry(s);
                    break;
                }
            case "buying":
                {
                    var s = await api.BuyingSettingsAsync();
                    if (s is not null) settings.FillBuying(s);
                    break;
                }
            case "purchasenumber":
                {
                    var s = await api.PurchaseNumberSettingsAsync();
                    if (s is not null) settings.FillPurchaseNumbers(s);
                    break;
                }
            case "transfer":
                {
                    var s = await api.TransferSettingsAsync();
                    if (s is not null) settings.FillTransfers(s);
                    break;
                }
            case "businessday":
                {
                    var s = await api.BusinessDaySettingsAsync();
                    if (s is not null) settings.FillBusinessDay(s);
                    break;
                }
            case "document":
                {
                    var s = await api.DocumentSettingsAsync();
                    if (s is not null) settings.FillDocuments(s);
                    break;
                }
            case "hours":
                {
                    var s = await api.OpeningHoursAsync();
                    if (s is not null) settings.FillOpeningHours(s);
                    break;
                }
            default:
                return false;
        }
        return true;
    }
}
