/*
 * Stages developer screenshots of the POS, purchasing and settings screens with sample values,
 * selected by a string key. Each known case first navigates the shell and waits for it to settle.
 * It then either opens a dialog view model over that page, or loads a settings page from the store
 * server's live values and overwrites a few fields with demo ones. Finally it scrolls to the card
 * the shot is about. A known key reports true even when the settings page fails to appear, and any
 * other key reports false.
 */
using System.Net.Http;
using System.Windows;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Developer-only screen snapshot: the app opens the requested screen (and any dialog)
/// filled with SAMPLE data and holds still so a screenshot can be taken. The values here
/// are obviously-demo names, cities, amounts and codes.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>
    /// Fills the window for the requested screen; returns false for an unknown key.
    /// </summary>
    public static async Task<bool> ApplyAsync(Window window, string key,
        StoreApi api, ShellViewModel shell)
    {
        // Every case follows the same order: navigate, settle, then fill. A dialog is assigned to
        // shell.Dialog only after the page it sits over has been reached.
        switch (key)
        {
            case "pos-expiry-warning":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // The expiry warning is a plain check-first dialog built entirely from literal
                // sample text and a single fact row; nothing is read from the server.
                shell.Dialog = new CheckFirstDialogViewModel(
                    title: "Expired stock: check the pack",
                    message: "Packed milk 1 litre (demo) has stock past its expiry date: about "
                        + "4 PCS expired on 25-09-2026 (MAIN-P000031). Check the date on the "
                        + "pack. Sell it anyway?",
                    facts: new[]
                    {
                        new KhataFact("Packed milk 1 litre (demo)", "4 PCS expired on 25-09-2026"),
                    },
                    footnote: "Selling it anyway is recorded with your name. The amount is the "
                        + "expired stock lots on hand.",
                    confirmText: "Sell it anyway");
                return true;
            case "open-shift-hours":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // The open-shift dialog gets the live api and the session's counter, but its usual
                // float of 5,000 and its hours come from sample values rather than stored ones.
                shell.Dialog = new OpenShiftDialogViewModel(
                    api, shell.Session.Counter,
                    usualFloat: 5_000m, hours: SampleHours());
                return true;
            case "purchase-charges":
                await shell.NavigateAsync("purchasing");
                await SettleAsync(shell);
                // These tuples are the purchase lines the charges dialog spreads the charges over;
                // they are passed straight to it as drafts.
                var drafts = new (string ProductName, decimal Quantity, decimal Amount)[]
                {
                    ("Sugar (demo), bag of 50 kg", 42_000m, 3m),
                    ("Cooking oil (demo), carton of 12", 27_000m, 6m),
                };
                // Two sample charges cover both kinds: freight carried on the supplier's bill with
                // a description, and loading kept off the bill and paid in cash. They are spread
                // with the "value" method.
                shell.Dialog = new PurchaseChargesDialogViewModel(
                    new[]
                    {
                        new PurchaseChargeInput(
                            "freight", 1_500m, OnSupplierBill: true,
                            Description: "Truck from Lahore", null, null),
                        new PurchaseChargeInput(
                            "loading", 300m, OnSupplierBill: false,
                            Description: null, TenderDto.Cash, null),
                    },
                    method: "value",
                    lines: drafts);
                return true;
            case "settings-products":
                // SettingsPageAsync yields null when navigation did not produce the settings page;
                // the case still returns true because the key itself was recognised.
                if (await SettingsPageAsync(shell, "products") is not { } barcodesPage) return true;
                // The live barcode rules are loaded first, so every field not overwritten below
                // keeps its stored value; only the own-EAN switch, its prefix and duplicate
                // refusal are forced.
                barcodesPage.FillBarcodes(await api.BarcodeRulesAsync());
                barcodesPage.OwnEan = true;
                barcodesPage.EanPrefix = "21";
                barcodesPage.RefuseDuplicates = true;
                await ScrollToCardAsync("Barcode rules", "Save barcode rules", end: false);
                return true;
            case "settings-products-new":
                if (await SettingsPageAsync(shell, "products") is not { } productsPage) return true;
                // Item defaults are filled from the server, then the tax rate and both reorder
                // levels are replaced with demo strings, since these page fields are text.
                productsPage.FillItemDefaults(await api.ItemDefaultsAsync());
                productsPage.DefaultTaxRate = "18";
                productsPage.DefaultReorder = "12";
                productsPage.DefaultReorderLoose = "5";
                await ScrollToCardAsync("New items", "Save new-item values", end: true);
                return true;
            case "settings-products-expiry":
                if (await SettingsPageAsync(shell, "products") is not { } expiryPage) return true;
                // Only the expiry warning switch is forced on; the other expiry values shown are
                // the stored ones.
                expiryPage.FillExpiry(await api.ExpirySettingsAsync());
                expiryPage.ExpiryWarn = true;
                await ScrollToCardAsync("Expiry", "Save expiry", end: true);
                return true;
            case "settings-buying":
                if (await SettingsPageAsync(shell, "buying") is not { } buyingPage) return true;
                buyingPage.FillBuying(await api.BuyingSettingsAsync());
                buyingPage.SupplierCreditDays = "30";
                // First, not FirstOrDefault, is used here, so the choice list must contain
                // "bank_transfer" or the call throws InvalidOperationException.
                buyingPage.SupplierTender = buyingPage.SupplierTenderChoices
                    .First(c => c.Value == "bank_transfer");
                buyingPage.LandedByQuantity = true;
                buyingPage.ReturnApproval = true;
                buyingPage.ReturnLimitWarn = true;
                buyingPage.ReturnLimitDays = "60";
                await ScrollToCardAsync("Suppliers and purchases", "Save suppliers and purchases",
                    end: false);
                return true;
            case "settings-buying-numbers":
                if (await SettingsPageAsync(shell, "buying") is not { } numbersPage) return true;
                numbersPage.FillPurchaseNumbers(await api.PurchaseNumberSettingsAsync());
                // All three patterns share the branch, four-digit year and sequence placeholders
                // and differ only in their letter prefix, so the previews show them side by side.
                numbersPage.PurchasePattern = "{branch}-{yyyy}-P{seq}";
                numbersPage.SupplierReturnPattern = "{branch}-{yyyy}-PR{seq}";
                numbersPage.SupplierPaymentPattern = "{branch}-{yyyy}-PV{seq}";
                numbersPage.PurchaseRestart = numbersPage.RestartChoices
                    .First(r => r.Value == "yearly");
                // The preview is requested after the patterns and the restart rule are set, so
                // what the server returns reflects the demo patterns; default passes no
                // cancellation.
                await numbersPage.AskStoreServerForPurchasePreviewAsync(default);
                await ScrollToCardAsync("Purchase numbers", "Save purchase numbers", end: true);
                return true;
            case "settings-buying-transfers":
                if (await SettingsPageAsync(shell, "buying") is not { } transfersPage) return true;
                transfersPage.FillTransfers(await api.TransferSettingsAsync());
                transfersPage.TransferSendApproval = true;
                transfersPage.TransferReceiveExact = true;
                await ScrollToCardAsync("Transfers between branches", "Save transfers", end: true);
                return true;
            case "settings-documents":
                if (await SettingsPageAsync(shell, "business") is not { } documentsPage) return true;
                // The business section waits an extra 300 ms after settling before it is filled,
                // in each of its cases.
                await Task.Delay(300);
                documentsPage.FillDocuments(await api.DocumentSettingsAsync());
                documentsPage.DocumentLanguage = documentsPage.DocumentLanguageChoices
                    .First(c => c.Value == "both");
                documentsPage.DocumentDate = documentsPage.DocumentDateChoices
                    .First(c => c.Value == "dd MMM yyyy");
                documentsPage.DocumentGrouping = documentsPage.DocumentGroupingChoices
                    .First(c => c.Value == "south_asian");
                await ScrollToCardAsync("Printed documents", "Save printed documents", end: true);
                return true;
            case "settings-opening-hours":
                if (await SettingsPageAsync(shell, "business") is not { } hoursPage) return true;
                await Task.Delay(300);
                var savedHours = await api.OpeningHoursAsync();
                // The with expression keeps every stored opening-hours field except Set and Days.
                // The days are taken from the same sample hours the open-shift dialog uses.
                hoursPage.FillOpeningHours(savedHours with
                {
                    Set = true,
                    Days = SampleHours().Days,
                });
                await ScrollToCardAsync("Opening hours", "Save opening hours", end: true);
                return true;
            case "settings-business-day":
                if (await SettingsPageAsync(shell, "business") is not { } dayPage) return true;
                await Task.Delay(300);
                dayPage.FillBusinessDay(await api.BusinessDaySettingsAsync());
                // The cutoff must exist in CutoffChoices under the value "02:00", or First throws.
                dayPage.Cutoff = dayPage.CutoffChoices.First(c => c.Value == "02:00");
                await ScrollToCardAsync("Business day", "Save business day", end: true);
                return true;
        }
        // Reached only when no case matched, letting the caller try other key groups or treat the
        // key as unknown.
        return false;
    }
}
