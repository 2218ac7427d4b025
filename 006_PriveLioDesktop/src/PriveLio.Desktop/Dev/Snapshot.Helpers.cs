using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using PriveLio.Domain.Store;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Dev-only witnesses: the shell rendered off-screen into PNGs, one state or size each.
/// Synthetic data only.
/// </summary>
internal static partial class Snapshot
{
    // A window size and display scale a screen is shot at.
    private sealed record Size(int Width, int Height, double Scale)
    {
        public string Tag => $"{Width}x{Height}@{(int)(Scale * 100)}";
    }

    /// <summary>A window error in a shot is a failed shot, not a reason to go looking: say what it was.</summary>
    private sealed class BindingErrorLog : System.Diagnostics.TraceListener
    {
        private readonly List<string> _lines = [];

        public System.Collections.Generic.IReadOnlyList<string> Lines
        {
            get { lock (_lines) { return [.. _lines]; } }
        }

        public override void Write(string? message) { }

        public override void WriteLine(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            lock (_lines) { _lines.Add(message); }
        }
    }

    private static readonly string[] PcRoleKeys =
    [
        // Which computer this is: role, then one card per way of deciding it,
        // then the two ways of going back.
        "pc-role", "pc-role-store", "pc-role-busy", "pc-role-refused", "pc-role-blocked",
        "pc-role-till-data", "pc-role-from-till", "till-connect", "till-connect-filled",
    ];

    // What the branch delivery carries, in the order it is listed on the screen.
    private static readonly (string Item, string Unit, string State, string Quantity)[] BranchSendLines =
    [
        ("Mango juice", "1 litre pack", "CTN", "1"),
        ("Instant noodles", "70 g pack", "BOX", "2"),
        ("Rusk", "200 g pack", "BOX", "1"),
        ("Salted biscuits", "Snack pack", "BOX", "1"),
    ];

    // Payment settings as the office would leave them: cash, bank transfer and the wallets on
    // with their details, card and other off.
    private static readonly PriveLio.Contracts.V1.PaymentSettingsDto SamplePayments = new(
        [
            new(PriveLio.Contracts.V1.TenderDto.Cash, true, null),
            new(PriveLio.Contracts.V1.TenderDto.Card, false, null),
            new(PriveLio.Contracts.V1.TenderDto.BankTransfer, true, "Meezan Bank, Demo General Store, PK00MEZN0000000000000000"),
            new(PriveLio.Contracts.V1.TenderDto.EasyPaisa, true, "EasyPaisa 0345-0000000, Demo General Store"),
            new(PriveLio.Contracts.V1.TenderDto.JazzCash, true, "JazzCash 0300-0000000, Demo General Store", true),
        ],
        2);

    // Each stock report tab with the key its shot is saved under.
    private static readonly (string Tab, string Key)[] StockReportTabShots =
    [
        ("low", "low-stock"),
        ("slow", "slow-moving"),
        ("inout", "stock-in-out"),
        ("title-purchases", "purchases-by-title"),
        ("cashiers", "by-cashier"),
        ("discounts", "discounts"),
        ("expiry", "near-expiry"),
        ("missed", "missed-sales"),
    ];

    private static async Task<bool> BuyerBillAsync(PriveLio.Desktop.ViewModels.ShellViewModel shell)
    {
        // One that says who it was sold to, so the open sale shows the buyer row.
        await shell.NavigateAsync("sales");
        await SettleAsync(shell);
        if (shell.Page is PriveLio.Desktop.ViewModels.SalesViewModel sales &&
            sales.Rows.FirstOrDefault(r => r.Buyer is not null) is { } row)
        {
            await sales.OpenCommand.ExecuteAsync(row);
        }

        return true;
    }

    private static async Task<bool> RolesCashierAsync(PriveLio.Desktop.ViewModels.ShellViewModel shell)
    {
        // The cashier role selected, so its detail is on the screen.
        await shell.NavigateAsync("roles");
        await SettleAsync(shell);
        if (shell.Page is PriveLio.Desktop.ViewModels.RolesViewModel roles &&
            roles.Roles.FirstOrDefault(r => r.Key == "cashier") is { } cashier)
        {
            roles.Selected = cashier;
        }

        await SettleAsync(shell);
        return true;
    }

    private static async Task<bool> ReceiptRulesAsync(PriveLio.Desktop.ViewModels.ShellViewModel shell)
    {
        // The section the return policy is typed into.
        await shell.NavigateAsync("settings?section=receipts");
        await SettleAsync(shell);
        if (shell.Page is PriveLio.Desktop.ViewModels.SettingsViewModel settings)
        {
            // What the screen is for once there is something to say on it: the wording the office
            // has agreed, and what the cashier is told about the carried balance before tendering.
            settings.ReturnPolicy = "Exchange within 7 days with this receipt. No return on loose, frozen or opened items.";
            settings.ShowCustomerBalance = true;
        }

        // Yielding at ApplicationIdle lets the pending passes run before the scrollers are moved
        // to the end of the section.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var content = Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject;
        foreach (var scroller in Descendants<ScrollViewer>(content))
        {
            scroller.ScrollToEnd();
        }

        return true;
    }

    private static async Task<bool> StockPagesDetailAsync(
        PriveLio.Desktop.ViewModels.ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "product-detail":
            case "product-detail-bills":
                await shell.NavigateAsync("catalog");
                await SettleAsync(shell);
                if (shell.Page is PriveLio.Desktop.ViewModels.CatalogViewModel catalog && catalog.Items.Count > 0)
                {
                    // A product with sellable stock in more than one place, so the Stock tab
                    // has more than one place row; failing that, the one with the most on hand.
                    var pick = catalog.Items.OrderByDescending(i => i.OnHand).First();
                    foreach (var item in catalog.Items.Take(40))
                    {
                        var stock = await api.ProductStockAsync(item.Id);
                        if (stock.Places.Count(p => p.Sellable != 0) > 1)
                        {
                            pick = item;
                            break;
                        }
                    }

                    await catalog.OpenCommand.ExecuteAsync(pick);
                    await SettleAsync(shell);
                    if (key == "product-detail-bills" &&
                        shell.Page is PriveLio.Desktop.ViewModels.ProductPageViewModel detailed)
                    {
                        // Long enough for the first page of the item's receipts to have landed.
                        detailed.Tab = "sales";
                        await Task.Delay(500);
                    }
                }

                return true;
            case "item-form":
                // The low-stock items list, with the item form open over its first row.
                await shell.NavigateAsync("catalog?stock=low");
                await SettleAsync(shell);
                if (shell.Page is PriveLio.Desktop.ViewModels.CatalogViewModel catalog3 &&
                    catalog3.Items.FirstOrDefault() is { } itemRow)
                {
                    var product = await api.ProductAsync(itemRow.Id);
                    var editor = new PriveLio.Desktop.ViewModels.ProductEditorViewModel(
                        api, product, false, false, false, null);
                    await editor.LoadAsync();
                    shell.Dialog = editor;
                }

                return true;
            case "stock-low":
                await shell.NavigateAsync("stock?stock=low");
                return true;
            case "catalog-low":
                await shell.NavigateAsync("catalog?stock=low");
                return true;
            case "stock-count-detail":
                await shell.NavigateAsync("stock-counts");
                await SettleAsync(shell);
                if (shell.Page is PriveLio.Desktop.ViewModels.StockCountsViewModel counts)
                {
                    var pick = counts.Rows.FirstOrDefault(r => r.C.Status == "counting") ?? counts.Rows.FirstOrDefault();
                    if (pick is not null)
                    {
                        await counts.OpenCommand.ExecuteAsync(pick);
                    }
                }

                return true;
            case "new-count":
                // The same dialog the + button opens, with a name and a search typed in.
                await shell.NavigateAsync("stock-counts");
                await SettleAsync(shell);
                var dialog = new PriveLio.Desktop.ViewModels.NewStockCountDialogViewModel(api)
                {
                    Name = "Aisle 1",
                    Query = "Aisle 1",
                };
                await dialog.LoadAsync();
                shell.Dialog = dialog;
                return true;
            case "transfer-detail":
                // An incoming delivery if there is one, else the first transfer listed.
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                if (shell.Page is PriveLio.Desktop.ViewModels.TransfersViewModel transfers)
                {
                    var pick = transfers.Rows.FirstOrDefault(r => r.Kind == "incoming") ??
                               transfers.Rows.FirstOrDefault();
                    if (pick is not null)
                    {
                        await transfers.OpenCommand.ExecuteAsync(pick);
                    }
                }

                return true;

            default:
                return await AccountDetailAsync(shell, api, key);
        }
    }

    private static VersionCheck Behind(string minimumClient = "0.1.0") =>
        VersionCheck.Of("0.9.5", new(
            "ok", "0.9.6", "1", minimumClient, System.DateTime.UtcNow), "0.1.0");

    private static bool BeforeSignIn(MainViewModel main, StoreApi api, string key)
    {
        switch (key)
        {
            case "setup-screen":
                main.Screen = new SetupViewModel(main, api,
                    StorePresets.All.Select(p => new StorePresetChoiceDto(p.Code, p.Name, p.Summary)).ToList());
                return true;
            case "restore-screen":
                main.ShowRestore();
                return true;
            case "version-screen":
                main.ShowVersionScreen(Behind("0.9.6"));
                return true;
            case "sign-in-expired":
                main.ShowLogin("Demo General Store (synthetic data)");
                return ExpiredPasswordBeforeSignIn(main, key);
            case "r8c-sign-in-reset":
                main.ShowLogin("Demo General Store (synthetic data)");
                return PasswordResetBeforeSignIn(main, key);
            case "r9b-sign-in-first":
                main.ShowLogin("Demo General Store (synthetic data)");
                return FirstSignInBeforeSignIn(main, key);
            case "join-sample":
                main.ShowJoin();
                if (main.Screen is JoinStoreViewModel join)
                {
                    join.Address = SampleLanAddress;
                    join.Code = SampleTillCode;
                }

                return true;
            default:
                return false;
        }
    }

    private static async Task<bool> StorePcDetailAsync(ShellViewModel shell, string key)
    {
        var api = shell.Services.GetRequiredService<StoreApi>();
        switch (key)
        {
            case "restore-choose":
            case "restore-review":
                await shell.NavigateAsync("settings?section=backups");
                await SettleAsync(shell);
                var wizard = shell.Main.RestoreWizard();
                await wizard.LoadAsync();
                // A plain file is the default pick: an encrypted backup stays locked
                // until a key is typed.
                wizard.Chosen = wizard.Choices.FirstOrDefault(c => !c.Encrypted) ?? wizard.Choices.FirstOrDefault();
                if (key == "restore-review")
                {
                    await wizard.CheckAsync();
                    // Cloud figures set by hand, so the review shows how far the cloud copy
                    // trails what the till holds.
                    wizard.AuthorityEpoch = "2";
                    wizard.CloudHighestSequence = "46";
                }

                shell.Dialog = wizard;
                return true;

            case "version-banner":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var settings = shell.Services.GetRequiredService<TerminalSettings>();
                var pin = settings.PinnedFingerprint;
                // SNAPSHOT is not a certificate anyone issued: a stand-in fingerprint for
                // the banner, with the real one put back after the shot.
                settings.PinnedFingerprint ??= "SNAPSHOT";
                shell.Versions = Behind();
                _afterShot = () =>
                {
                    settings.PinnedFingerprint = pin;
                    shell.Versions = null;
                };
                return true;

            case "till-update":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var updater = new TillUpdateDialogViewModel(api, Behind());
                // Partway through the download, so the frame shows how far it went.
                updater.Flow.Message = "Downloading PriveLio 0.9.6 from the store PC… 18.4 of 61.0 MB";
                updater.Flow.Percent = 30;
                updater.Flow.IsBusy = true;
                shell.Dialog = updater;
                return true;

            case "staff-certificate":
                await api.RotateCertificateAsync();
                await shell.NavigateAsync("staff");
                return true;

            default:
                return await RetailDetailAsync(shell, api, key);
        }
    }

    private static void HideNetworkPrinters(PageViewModel page)
    {
        if (page is not SettingsViewModel settings)
        {
            return;
        }

        // Only printers on USB and local ports stay in the list shown.
        settings.Printers.Hide(info =>
            info.Port is { } port &&
            !port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) &&
            !port.EndsWith(':'));
    }

    private static void WalkTree(DependencyObject d, int depth, List<string> lines)
    {
        if (d is FrameworkElement e)
        {
            lines.Add(new string(' ', depth * 2) +
                      $"{e.GetType().Name} {e.Name} {e.ActualWidth:0.#}x{e.ActualHeight:0.#} margin={e.Margin} vis={e.Visibility}");
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            WalkTree(VisualTreeHelper.GetChild(d, i), depth + 1, lines);
        }
    }

    internal static async Task IgnoringRefusalAsync(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (ApiException)
        {
        }
    }

    internal static PriveLio.Contracts.V1.UnitInput Sold(decimal price) =>
        new(null, "EA", "Each", decimal.One, true, true, false, price, null, []);

    /// <summary>A point within a span shown as an hour-and-minute stamp, on the till's wall clock.</summary>
    private static string Stamp(double part, DateTime started, TimeSpan span)
    {
        var at = started.AddTicks((long)(span.Ticks * part));
        at = at.AddHours(5);
        return at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static PostStockAdjustmentRequest Counted(string reason, Guid itemId, Guid unitId) =>
        new(Guid.NewGuid(), AdjustmentKindDto.Increase,
            [new StockAdjustmentLineInput(itemId, unitId, 12, 520m)], reason);

    private static string WithNeutralFolder(string text, string? secondCopyPath) =>
        secondCopyPath is { Length: > 0 } real
            ? text.Replace(real, NeutralCopyFolder, StringComparison.OrdinalIgnoreCase)
            : text;

    private sealed partial class SampleRestoreFinish : IRestoreFinishApi
    {
        private StoreInfoDto _store;
        private bool _backupWasPaired;

        public SampleRestoreFinish(StoreInfoDto store, bool paired, bool backupWasPaired, string? recovery)
        {
            _store = store;
            _backupWasPaired = backupWasPaired;
            Paired = paired;
            Recovery = recovery;
        }

        public bool Paired { get; private set; }

        public string? Recovery { get; set; }

        public ApiException? Refusal { get; set; }
    }
}
