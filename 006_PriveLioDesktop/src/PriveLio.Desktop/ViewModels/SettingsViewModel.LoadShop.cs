/*
 * Loads one Settings section in two passes, then saves a section with a version check.
 * LoadShopAsync first fills each panel from the session's cached store info, or from a default
 * where that part is null, so the page shows something at once. It then re-reads the same settings
 * from the store server. It finishes by calling LoadLateChargesAndSmsAsync, which adds the
 * late-charge, SMS and customer-group parts for "payments" and "alerts". SaveSectionAsync is the
 * shared save used by the section save commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using System.Linq;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Settings, shop rules only: Money accounts, Sales, Cash, Alerts. People and the
/// printer are on their own pages.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>Load the fast read, then refresh from the server (falls back to this sign-in's info).</summary>
    private async Task LoadShopAsync(string section)
    {
        // The store info this session already holds; a null part is filled from its Default and,
        // for most parts, also skips the server re-read below.
        StoreInfoDto store = _session.Store;
        switch (section)
        {
            case "payments":
                FillPayments(store.Payments ?? PaymentSettingsDto.Default, store.MoneyAccounts);
                await RunAsync(async () =>
                {
                    PaymentSettingsDto fresh = await _api.PaymentSettingsAsync();
                    // Payments and money accounts are re-read together, so the tender defaults are
                    // shown against the server's current accounts.
                    FillPayments(fresh, await _api.MoneyAccountsAsync());
                });
                await LoadGatewaysAsync();
                // The Khata and Customer Statement settings need their own read.
                FillKhata(store.Khata ?? KhataSettingsDto.Default);
                FillStatements(store.Statements ?? StatementSettingsDto.Default);
                OnPropertyChanged(nameof(CanChangeKhata)); OnPropertyChanged(nameof(CanChangeStatements));
                // Khata and statements are re-read only when the cached store info has them;
                // otherwise the defaults filled above stay.
                if (store.Khata is not null) await RunAsync(async () => FillKhata(await _api.KhataSettingsAsync()));
                if (store.Statements is not null) await RunAsync(async () => FillStatements(await _api.StatementSettingsAsync()));
                break;
            case "money-accounts":
                await LoadMoneyAccountsAsync();
                break;
            case "sales":
                FillSales(store.Sales ?? SalesSettingsDto.Default);
                FillPriceMode(store.PriceMode ?? PriceModeSettingsDto.Default);
                FillWalkIn(store.WalkIn ?? WalkInSettingsDto.Default);
                FillHeldBills(store.HeldBills ?? HeldBillSettingsDto.Default);
                FillBillNumbers(store.BillNumbers ?? BillNumberSettingsDto.Default);
                OnPropertyChanged(nameof(CanChangePriceMode)); OnPropertyChanged(nameof(CanChangeWalkIn)); OnPropertyChanged(nameof(CanChangeHeldBills)); OnPropertyChanged(nameof(CanChangeBillNumbers));
                OnPropertyChanged(nameof(BillNumberParts)); OnPropertyChanged(nameof(BillNumberExamples));
                // Sales is re-read from the server every time, unlike the other parts here, which
                // check the cached info first.
                await RunAsync(async () => FillSales(await _api.SalesSettingsAsync()));
                if (store.PriceMode is not null) await RunAsync(async () => FillPriceMode(await _api.PriceModeSettingsAsync()));
                if (store.WalkIn is not null) await RunAsync(async () => FillWalkIn(await _api.WalkInSettingsAsync()));
                if (store.HeldBills is not null) await RunAsync(async () => FillHeldBills(await _api.HeldBillSettingsAsync()));
                if (store.BillNumbers is not null) await RunAsync(async () => FillBillNumbers(await _api.BillNumberSettingsAsync()));
                break;
            case "cash":
                FillCash(store.Cash ?? CashSettingsDto.Default);
                await RunAsync(async () => FillCash(await _api.CashSettingsAsync()));
                await LoadExpenseCategoriesAsync();
                break;
            case "alerts":
                // SMS reminders for this section are filled afterwards by
                // LoadLateChargesAndSmsAsync.
                FillAlerts(store.Alerts ?? AlertSettingsDto.Default);
                await RunAsync(async () => FillAlerts(await _api.AlertSettingsAsync()));
                break;
        }
        // Reference groups, for the per-group opt-in picker (the Rules tab handles its own).
        await LoadLateChargesAndSmsAsync(section);
    }

    /// <summary>
    /// A save that refreshes from the server when someone changed the settings meanwhile
    /// (the server answers with its current copy) and says so.
    /// </summary>
    private async Task SaveSectionAsync<T>(string name, Func<Task<T>> save, Action<ErrorBag> errors,
        Func<Task<T>> reload, Action<T> fill, Func<T, string> done) where T : class
    {
        // Clears the section's earlier errors before a new attempt.
        errors(ErrorBag.Empty);
        T? saved = null; bool conflict = false;
        // The version mismatch is caught inside the lambda, so Save does not handle it as a
        // failure. If Save returns false, the method stops here.
        if (!await Save(async () => { try { saved = await save(); } catch (ApiException ex) when (ex.Code == "concurrency.version_mismatch") { conflict = true; } }, errors)) return;
        if (conflict)
        {
            // Replaces whatever was typed with the server's current copy, along with its version,
            // so the next save can be accepted.
            await RunAsync(async () => fill(await reload()));
            Shell.Notify($"Someone else changed {name} meanwhile. Their settings are shown now: change them again and save if you still want to.", ToastKind.Warning, "concurrency.version_mismatch");
            return;
        }
        // fill takes the server's answer, such as FillLateCharges storing the new version. A null
        // answer shows nothing and refreshes nothing.
        if (saved is not null) { fill(saved); await Shell.RefreshStatusAsync(); Shell.Notify(done(saved), ToastKind.Success, null); }
    }
}
