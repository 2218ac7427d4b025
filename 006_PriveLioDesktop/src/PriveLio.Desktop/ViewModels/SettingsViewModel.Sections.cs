/*
 * Holds the settings page's catalogue of sections and fills a section with values when it is
 * opened. Each SettingsSection carries a key, a title, an icon class and a subtitle, and
 * GroupOrder places those keys under group headings in a fixed order. PrefetchSectionAsync first
 * fills the opened section from the session's store snapshot, or from that setting's Default, so
 * the form has values at once. Then, when CanConfigure holds and the snapshot had that setting, it
 * fetches fresh values through the API and fills the section again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Hardware;
using PriveLio.Printing;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private static readonly SettingsSection MoneyAccountsSection = new(
        "money-accounts", "Bank & wallet accounts", "bi-bank2", "Each with its own ledger account");

    /// <summary>
    /// Inputs that change how the receipt looks.
    /// </summary>
    private static readonly HashSet<string> PreviewInputs = new()
    {
        nameof(PaperWidth), nameof(CharsPerLine), nameof(Copies), nameof(FeedLines),
        nameof(AutoCut), nameof(OpenDrawer), nameof(HeaderNote), nameof(Footer),
        nameof(ShowCashier), nameof(ShowCustomer), nameof(ShowSavings),
        nameof(ShowBarcode), nameof(ShowNtn),
        nameof(ShopName), nameof(Phone), nameof(Address), nameof(Ntn),
        nameof(Rounding), nameof(ReturnPolicy), nameof(ShowCustomerBalance),
        nameof(Language), nameof(ItemNames), nameof(FontSize), nameof(ShowLogo),
    };

    private static readonly SettingsSection LabelsSection = new(
        "labels", "Barcode labels", "bi-upc-scan", "Label layouts, this PC's label printer");

    /// <summary>
    /// These seven sections share one list, while the remaining sections are kept in their own
    /// fields above and below.
    /// </summary>
    private static readonly IReadOnlyList<SettingsSection> AllSections = new[]
    {
        new SettingsSection("business", "Business", "bi-shop", "Name, contact and NTN"),
        new SettingsSection("receipts", "Counter & receipts", "bi-receipt", "Printing and what the receipt shows"),
        new SettingsSection("printer", "Printers on this PC", "bi-printer", "This PC's receipt, label and A4 printers, and its counter"),
        new SettingsSection("fbr", "FBR POS", "bi-bank", "Reporting invoices to FBR"),
        new SettingsSection("security", "Sign-in & passwords", "bi-shield-lock", "Sign-out after inactivity, passwords, PINs, lockout"),
        new SettingsSection("backups", "Backups", "bi-hdd", "Copies of the shop's data"),
        new SettingsSection("system", "System & updates", "bi-arrow-repeat", "Version and PriveLio updates"),
    };

    private static readonly SettingsSection BuyingSection = new(
        "buying", "Stock & buying", "bi-truck",
        "Suppliers, purchase numbers, landed cost, transfers");

    /// <summary>
    /// The fixed order of the groups and of the sections within each.
    /// </summary>
    private static readonly IReadOnlyList<(string Group, string[] Keys)> GroupOrder = new[]
    {
        ("Shop", new[] { "business", "preset", "products", "buying", "fbr" }),
        ("Selling & payments", new[] { "payments", "money-accounts", "sales", "cash" }),
        ("Printing & devices", new[] { "receipts", "printer", "labels", "scales" }),
        ("Staff & security", new[] { "security", "pc-access" }),
        ("System", new[] { "alerts", "backups", "history", "system", "appearance" }),
    };

    private static readonly SettingsSection PresetSection = new(
        "preset", "Business type", "bi-shop-window", "Kiryana, general store or mini mart");

    private static readonly SettingsSection ProductsSection = new(
        "products", "Products", "bi-box-seam", "Barcode rules, new items, expiry, adding at the till");

    private static readonly SettingsSection PcAccessSection = new(
        "pc-access", "PCs & sign-in", "bi-pc-display",
        "Which PC is for what, and who signs in there");

    private static readonly SettingsSection HistoryMenuSection = new(
        "history", "Settings history", "bi-clock-history",
        "Who changed which setting, and when");

    private static readonly SettingsSection PaymentsSection = new(
        "payments", "Payments", "bi-wallet2",
        "Ways of paying, khata rules, statements");

    private static readonly SettingsSection SalesSection = new(
        "sales", "Sales", "bi-percent", "Discount limit, retail and wholesale, walk-in bills, held bills, bill numbers");

    private static readonly SettingsSection CashSection = new(
        "cash", "Cash & shifts", "bi-safe",
        "Opening cash, closing a shift, moving cash, expense categories");

    private static readonly SettingsSection AlertsSection = new(
        "alerts", "Notifications", "bi-bell",
        "Alerts on the dashboard and bell");

    private static readonly SettingsSection AppearanceSection = new(
        "appearance", "Appearance", "bi-display",
        "This PC's screen size, shortcuts");

    /// <summary>
    /// Null, empty or whitespace-only input gives null; otherwise surrounding whitespace is
    /// removed, so "  Shop 1 " becomes "Shop 1".
    /// </summary>
    internal static string? TrimmedOrNull(string? s)
    {
        if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
        return null;
    }

    private async Task LoadSignInAsync()
    {
        FillSignIn(await _api.SignInPolicyAsync());
    }

    private async Task LoadPcAccessAsync()
    {
        FillPcAccess(await _api.PcAccessAsync());
    }

    private async Task LoadAppearancesAsync()
    {
        FillDisplay(await _api.DisplaySettingsAsync());
    }

    /// <summary>
    /// A section key not matched by the switch does nothing, so sections without a case show no
    /// prefetched values from here.
    /// </summary>
    private async Task PrefetchSectionAsync(string section)
    {
        StoreInfoDto store = _session.Store;
        switch (section)
        {
            case "security":
                // Filling from the snapshot or Default comes before the change notifications, so
                // CanChangeSignIn and SignInKnown are re-read against the freshly filled values.
                FillSignIn(store.SignIn ?? SignInPolicyDto.Default);
                OnPropertyChanged(nameof(CanChangeSignIn));
                OnPropertyChanged(nameof(SignInKnown));
                // A null SignIn in the snapshot skips the server call, leaving the Default policy
                // in the form; RunAsync wraps the load.
                if (CanConfigure && store.SignIn != null) await RunAsync(LoadSignInAsync);
                break;
            case "pc-access":
                // When PcAccess is null in the snapshot, the section shows
                // PcAccessSettingsDto.Default.
                FillPcAccess(store.PcAccess ?? PcAccessSettingsDto.Default);
                OnPropertyChanged(nameof(CanChangePcAccess));
                OnPropertyChanged(nameof(PcAccessKnown));
                if (CanConfigure && store.PcAccess != null)
                {
                    await RunAsync(LoadPcAccessAsync);
                    // The staff list for PC rules is loaded only after the access settings finish,
                    // and only in the same case that fetched them.
                    await LoadStaffForPcRulesAsync();
                }
                break;
            case "backups":
                // Backup data already loaded on this view model wins over the store snapshot,
                // which wins over Default; this section makes no server call here.
                FillBackupSchedule(Backups?.Schedule ?? store.BackupSchedule ?? BackupSettingsDto.Default);
                break;
            case "appearance":
                // The snapshot's display settings, or Default, appear first; the fetch below
                // replaces them only when the snapshot had display settings.
                FillDisplay(store.Display ?? DisplaySettingsDto.Default);
                OnPropertyChanged(nameof(CanChangeDisplay));
                if (CanConfigure && store.Display != null) await RunAsync(LoadAppearancesAsync);
                break;
            case "history":
                // History is loaded every time this section is opened, whatever CanConfigure is,
                // unlike the other cases.
                await LoadHistoryAsync(true);
                break;
        }
    }
}
