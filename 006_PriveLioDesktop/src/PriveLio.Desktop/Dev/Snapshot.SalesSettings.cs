/*
 * Stages named demo screens by key: each handler navigates the shell, waits with SettleAsync, then
 * seeds view models, dialogs or store records and scrolls the visible page so one frame shows a
 * chosen state. ShopSettingsDetailAsync is a key router that sends each key to a handler here or,
 * through a chain of Is…Key tests, to a detail method elsewhere in the class, and falls back to
 * GatewayDetailAsync. Handlers return true once a key is theirs, even when the page they expect is
 * not open, and false only from the default of ItemsAndSyncShowAsync. Some handlers store a
 * callback in _afterShot or _afterShotAsync, which clears the cart or refreshes the shell status.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// Returns false only for keys this switch does not list, so a caller can try other handlers;
    /// every listed key returns true whether or not the expected page or row was found.
    /// </summary>
    private static async Task<bool> ItemsAndSyncShowAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "r9b-quick-add-pack":
            case "r9b-quick-add-code":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // Both quick-add keys share one dialog built on the till page with
                // CartonSampleCode; only the fields seeded below differ.
                var dialog = new QuickAddDialogViewModel(api, shell, CartonSampleCode, QuickAddOffer.Add, 0m, false);
                await dialog.LoadAsync();
                if (key == "r9b-quick-add-pack")
                {
                    dialog.Name = "Mango juice 250 ml (demo)";
                    dialog.UrduName = "آم کا جوس";
                    dialog.SoldAs = "pack";
                    // Picks the first pack choice, so PackChoices must hold at least one entry or
                    // the indexer throws.
                    dialog.UsePackCommand.Execute(dialog.PackChoices[0]);
                    dialog.Price = "1080";
                    dialog.PiecePrice = "50";
                    dialog.Category = "Drinks";
                }
                else
                {
                    dialog.IsExistingItem = true;
                    dialog.Search = "tea";
                    // Searches for "tea" and selects the first match, leaving SelectedMatch null
                    // when nothing matches.
                    await dialog.FindAsync("tea");
                    dialog.SelectedMatch = dialog.Matches.FirstOrDefault();
                    // Waits 200 ms before reading MatchUnits; when that list is empty, the current
                    // SelectedUnit is kept instead of being set to null.
                    await Task.Delay(200);
                    dialog.SelectedUnit = dialog.MatchUnits.LastOrDefault() ?? dialog.SelectedUnit;
                }
                shell.Dialog = dialog;
                return true;
            case "r9b-sync-hours":
                await shell.NavigateAsync("sync");
                await SettleAsync(shell);
                // The store records are rebuilt with with-expressions rather than edited in place;
                // only the listed members change. For example, an existing CloudUrl is kept, and
                // the placeholder is used only when it is null.
                shell.Store = shell.Store with
                {
                    Cloud = shell.Store.Cloud with
                    {
                        State = "connected",
                        LastSyncUtc = DateTime.UtcNow.AddMinutes(-1),
                        PendingEvents = 0,
                        DeadLetters = 0,
                        CloudUrl = shell.Store.Cloud.CloudUrl ?? "https://cloud.privelio.example/",
                        Detail = null
                    },
                    Sync = (shell.Store.Sync ?? SyncSettingsDto.Default) with { Schedule = SyncScheduleDto.Default }
                };
                // The session's copy is replaced too, so the shell and the session hold the same
                // rebuilt store.
                shell.Session.Store = shell.Store;
                if (shell.Page is SyncFbrViewModel syncPage)
                {
                    // Runs before the three schedule fields are set, so those fields end with
                    // these values whatever it reloads from the store.
                    syncPage.ShowStoreAgain();
                    syncPage.ScheduleOn = true;
                    syncPage.ScheduleFrom = "09:00";
                    syncPage.ScheduleTo = "21:00";
                }
                // Stores the shell's status refresh in _afterShotAsync rather than calling it
                // here.
                _afterShotAsync = shell.RefreshStatusAsync;
                await ScrollToCardAsync("Pause sync by itself every day, during these hours", "Save hours", false);
                return true;
            case "r9b-sync-paused-until":
                await shell.NavigateAsync("dashboard");
                await SettleAsync(shell);
                // Takes today's date from PakistanTime.Of applied to the current UTC time, then
                // builds 16:00 on that date marked as UTC for PausedUntilUtc.
                var todayPk = DateOnly.FromDateTime(PakistanTime.Of(DateTime.UtcNow));
                var afternoon = new DateTime(todayPk.Year, todayPk.Month, todayPk.Day, 16, 0, 0, DateTimeKind.Utc);
                shell.Store = shell.Store with
                {
                    Cloud = shell.Store.Cloud with
                    {
                        State = "paused",
                        LastSyncUtc = DateTime.UtcNow.AddHours(-3),
                        PendingEvents = 37,
                        DeadLetters = 0,
                        CloudUrl = shell.Store.Cloud.CloudUrl ?? "https://cloud.privelio.example/",
                        Paused = true,
                        PausedAtUtc = null,
                        PausedBy = null,
                        PausedUntilUtc = afternoon,
                        Detail = "Sync is paused until 21:00 by the shop's daily hours."
                    }
                };
                shell.Session.Store = shell.Store;
                _afterShotAsync = shell.RefreshStatusAsync;
                return true;
            case "r9b-staff-new":
                await shell.NavigateAsync("staff");
                await SettleAsync(shell);
                // Opens the staff editor with prefilled demo fields over the staff page, passing
                // the signed-in staff member's id.
                shell.Dialog = new StaffEditorDialogViewModel(api, null, shell.Session.Staff.Id)
                {
                    DisplayName = "Usman Ali (demo)",
                    Username = "usman",
                    Password = "Bazaar2026",
                    Role = "cashier"
                };
                return true;
            case "r9b-settings-new-items":
            case "r9b-settings-tax-prices":
            {
                // SettingsPageAsync yields null when the settings page cannot be reached; the key
                // still counts as handled.
                var settings = await SettingsPageAsync(shell, "products");
                if (settings is null)
                {
                    return true;
                }
                await Task.Delay(300);
                if (key == "r9b-settings-new-items")
                {
                    // Loads the real defaults first, then overrides only the demo fields;
                    // DefaultReorder keeps any non-blank loaded value and otherwise becomes "12".
                    settings.FillItemDefaults(await api.ItemDefaultsAsync());
                    settings.DefaultReorder = string.IsNullOrWhiteSpace(settings.DefaultReorder) ? "12" : settings.DefaultReorder;
                    settings.DefaultReorderQuantity = "24";
                    settings.DefaultReorderQuantityLoose = "25";
                    await ScrollToCardAsync("New items");
                }
                else
                {
                    // Loads the stored tax and price settings, then turns PricesIncludeTax on for
                    // the shot.
                    settings.FillTaxPrices(await api.TaxPricesAsync());
                    settings.PricesIncludeTax = true;
                    await ScrollToCardAsync("Prices and tax");
                }
                return true;
            }
            case "r9b-item-reorder":
                await shell.NavigateAsync("catalog?stock=low");
                await SettleAsync(shell);
                await Task.Delay(400);
                // Needs the catalog page filtered to low stock and at least one row that is not a
                // service; otherwise it returns early without a dialog. The property pattern binds
                // that first row to row.
                if (shell.Page is not CatalogViewModel catalog || catalog.Items.FirstOrDefault(r => !r.IsService) is not { } row)
                {
                    return true;
                }
                // Fetches the full product by id rather than using the list row, and passes
                // whether the store's fiscal mode is "pral".
                var editor = new ProductEditorViewModel(api, await api.ProductAsync(row.P.Id), shell.Store.Fiscal.Mode == "pral", false);
                await editor.LoadAsync();
                // As with the settings defaults, an existing reorder level is kept and only a
                // blank one becomes "12".
                editor.ReorderLevel = string.IsNullOrWhiteSpace(editor.ReorderLevel) ? "12" : editor.ReorderLevel;
                editor.ReorderQuantity = "48";
                shell.Dialog = editor;
                return true;
            case "r9b-reports-low":
                await shell.NavigateAsync("reports?tab=low");
                await SettleAsync(shell);
                await Task.Delay(500);
                return true;
            case "r9b-accounts-trial":
                await shell.NavigateAsync("accounts?tab=trial");
                await SettleAsync(shell);
                await Task.Delay(500);
                return true;
            case "r9b-transfers":
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                await Task.Delay(300);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Acts only when the key is "r9b-sign-in-first" and the main screen is the login view; it then
    /// puts the login in ExpiredMode with a prefilled username and message, and returns false in
    /// every other case.
    /// </summary>
    private static bool FirstSignInBeforeSignIn(MainViewModel main, string key)
    {
        if (key != "r9b-sign-in-first" || main.Screen is not LoginViewModel login)
        {
            return false;
        }
        login.Username = "usman";
        login.ExpiredMessage = "This is your first sign-in. Choose a password of your own to sign in.";
        login.ExpiredMode = true;
        return true;
    }

    /// <summary>
    /// Builds a sample open shift from positional arguments. The number is the current shift's
    /// number when one exists, else the branch code followed by "-C1-SH000012"; the caller's
    /// expected value passes straight through.
    /// </summary>
    private static ShiftDto SampleShift(ShellViewModel shell, decimal? expected) => new(
        Guid.Empty,
        shell.Shift?.Number ?? (shell.Store.BranchCode + "-C1-SH000012"),
        Guid.Empty,
        "C1",
        shell.Session.Staff.DisplayName,
        "open",
        shell.Store.BusinessDate,
        DateTime.UtcNow.AddHours(-9),
        5000m,
        null,
        null,
        expected,
        null,
        null,
        38);

    /// <summary>
    /// Returns completed tasks for keys that only open a dialog and delegates the rest. Unlisted
    /// keys go through the Is…Key tests in order, so a key matching two tests goes to the earlier
    /// handler, and any key matching none reaches GatewayDetailAsync.
    /// </summary>
    private static Task<bool> ShopSettingsDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "shortcuts":
                shell.Dialog = new KeyboardShortcutsDialogViewModel();
                return Task.FromResult(true);
            case "pay-shop-rules":
            {
                // Uses the sample payment setup on a 3090 bill with 2000 entered on the first
                // tender, then runs FillCommand on the card tender. Single throws unless exactly
                // one card tender exists.
                var payment = new PaymentDialogViewModel(3090m, null, SamplePayments);
                payment.Tenders[0].Amount = "2000";
                var card = payment.Tenders.Single(t => t.Tender == TenderDto.Card);
                payment.FillCommand.Execute(card);
                shell.Dialog = payment;
                return Task.FromResult(true);
            }
            case "pay-accounts":
            {
                // Uses the store's own payments and money accounts; the card is looked up with
                // FirstOrDefault, so a store without a card tender still gets the dialog, just
                // with no card fill or reference.
                var payment = new PaymentDialogViewModel(3090m, null, shell.Store.Payments, shell.Store.MoneyAccounts);
                payment.Tenders[0].Amount = "1090";
                var card = payment.Tenders.FirstOrDefault(t => t.Tender == TenderDto.Card);
                if (card is not null)
                {
                    payment.FillCommand.Execute(card);
                    card.Reference = "TX 58213";
                }
                shell.Dialog = payment;
                return Task.FromResult(true);
            }
            case "cash-between":
            {
                // The amount is passed as display text with a thousands separator, as a user would
                // type it.
                var transfer = new CashTransferDialogViewModel(api, shell.Session.Counter.Id, shell.Store, null, true)
                {
                    Between = true,
                    Amount = "12,500",
                    Reference = "App transfer 7781"
                };
                shell.Dialog = transfer;
                return Task.FromResult(true);
            }
            case "close-shift-notes":
            {
                // Passes null as the expected value. The fixed indexes need at least eight count
                // rows, or the Rows indexer throws.
                var close = new CloseShiftDialogViewModel(api, SampleShift(shell, null), null);
                close.Rows[0].Count = "3";
                close.Rows[1].Count = "12";
                close.Rows[2].Count = "7";
                close.Rows[7].Count = "4";
                shell.Dialog = close;
                return Task.FromResult(true);
            }
            case "close-shift-open":
            {
                var shift = SampleShift(shell, 30_560m);
                // Expected 30,560 against counted 30,500 puts the counted cash 60 below the
                // expected figure.
                var close = new CloseShiftDialogViewModel(api, shift, new CashSettingsDto(5000, false, false, 2))
                {
                    CountedText = "30,500"
                };
                shell.Dialog = close;
                return Task.FromResult(true);
            }
            case "settings-receipt-rules":
                return ReceiptRulesAsync(shell);
            case "settings-sales-walk-in":
            case "settings-sales-walk-in-end":
                // Each pair of keys shares one handler, and a trailing "-end" selects scrolling to
                // the section's save button instead of its heading.
                return SalesWalkInAsync(shell, api, key.EndsWith("-end", StringComparison.Ordinal));
            case "settings-sales-prices":
            case "settings-sales-prices-end":
                return SalesPricesAsync(shell, api, key.EndsWith("-end", StringComparison.Ordinal));
            case "pos-wholesale":
                return PosWholesaleAsync(shell);
            case "sale-detail-wholesale":
                return WholesaleBillAsync(shell);
            case "pay-buyer":
            case "pay-buyer-missing":
                return PayBuyerAsync(shell, key);
            case "sale-detail-buyer":
                return BuyerBillAsync(shell);
            case "settings-sales":
            case "settings-sales-numbers":
            case "settings-sales-numbers-end":
            case "settings-sales-numbers-refused":
                return SalesNumbersAsync(shell, api, key);
            case "roles-cashier":
                return RolesCashierAsync(shell);
            case "held-seed":
            case "shift-close-held":
            case "reports-held-discarded":
            case "pos-held-list":
            case "settings-sales-held":
            case "settings-sales-held-end":
                return HeldBillDetailAsync(shell, api, key);
            default:
                if (IsKhataKey(key))
                {
                    return KhataDetailAsync(shell, api, key);
                }
                if (IsPrintingKey(key))
                {
                    return PrintingDetailAsync(shell, key);
                }
                if (IsBuyingAndBusinessKey(key))
                {
                    return BuyingAndBusinessDetailAsync(shell, api, key);
                }
                if (IsSyncAndSecurityKey(key))
                {
                    return SyncAndSecurityDetailAsync(shell, api, key);
                }
                if (IsInheritanceKey(key))
                {
                    return InheritanceDetailAsync(shell, api, key);
                }
                if (IsExplanationKey(key))
                {
                    return ExplanationDetailAsync(shell, api, key);
                }
                if (IsOrdersAndBranchesKey(key))
                {
                    return OrdersAndBranchesDetailAsync(shell, api, key);
                }
                if (IsLotsAndQuickAddKey(key))
                {
                    return LotsAndQuickAddDetailAsync(shell, api, key);
                }
                if (IsDocumentsAndReportsKey(key))
                {
                    return DocumentsAndReportsDetailAsync(shell, api, key);
                }
                if (IsStaffAndCloudCopyKey(key))
                {
                    return StaffAndCloudCopyDetailAsync(shell, api, key);
                }
                if (IsItemsAndSyncKey(key))
                {
                    return ItemsAndSyncDetailAsync(shell, api, key);
                }
                if (IsLabelsKey(key))
                {
                    return LabelsDetailAsync(shell, api, key);
                }
                if (IsGroupsAndRemindersKey(key))
                {
                    return GroupsAndRemindersDetailAsync(shell, api, key);
                }
                if (IsOnlinePaymentKey(key))
                {
                    return OnlinePaymentDetailAsync(shell, api, key);
                }
                if (IsStockLotsKey(key))
                {
                    return StockLotsDetailAsync(shell, api, key);
                }
                if (IsRestoreFinishKey(key))
                {
                    return RestoreFinishDetailAsync(shell, api, key);
                }
                if (IsOwnerCashKey(key))
                {
                    return OwnerCashDetailAsync(shell, api, key);
                }
                if (IsInventoryGuideKey(key))
                {
                    return InventoryGuideDetailAsync(shell, api, key);
                }
                return GatewayDetailAsync(shell, api, key);
        }
    }

    /// <summary>
    /// Loads the stored bill-number settings, applies a change per key and scrolls the settings
    /// view. "settings-sales" only scrolls to the heading, "-numbers" stays at the top after
    /// picking an example, "-end" scrolls to the bottom, and "-refused" types a pattern and stays
    /// at the top.
    /// </summary>
    private static async Task<bool> SalesNumbersAsync(ShellViewModel shell, StoreApi api, string key)
    {
        await shell.NavigateAsync("settings?section=sales");
        await SettleAsync(shell);
        if (shell.Page is not SettingsViewModel settings)
        {
            return true;
        }

        settings.FillBillNumbers(await api.BillNumberSettingsAsync());
        if (key is "settings-sales-numbers" or "settings-sales-numbers-end")
        {
            // Applies the second example, so BillNumberExamples needs at least two entries, then
            // asks the store server for a preview of it.
            settings.UseBillNumberExampleCommand.Execute(settings.BillNumberExamples[1]);
            await settings.AskStoreServerForBillPreviewAsync();
        }
        else if (key == "settings-sales-numbers-refused")
        {
            settings.BillPattern = "{branch}-S{seq}";
        }

        // Waits until the dispatcher is idle so bindings and layout reflect the new values before
        // the visual tree is searched.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // Searches every ScrollViewer in the last open window, copied to a list first, and acts on
        // the first one holding a visible "Bill numbers" heading.
        foreach (var viewer in Descendants<ScrollViewer>(Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject).ToList())
        {
            var heading = Descendants<TextBlock>(viewer)
                .FirstOrDefault(t => t.Text == "Bill numbers" && t.IsVisible);
            if (heading is null)
            {
                continue;
            }

            // Scrolling home and updating layout first makes the heading's position relative to
            // the viewer equal its offset within the content.
            viewer.ScrollToHome();
            viewer.UpdateLayout();
            if (key == "settings-sales-numbers-end")
            {
                viewer.ScrollToEnd();
                break;
            }

            if (key != "settings-sales")
            {
                break;
            }

            // Leaves 40 px above the heading; a heading at 620 gives offset 580, and one at 10
            // gives max(0, -30) = 0.
            var top = heading.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y;
            viewer.ScrollToVerticalOffset(Math.Max(0, top - 40));
            break;
        }

        return true;
    }

    /// <summary>
    /// Seeds the walk-in section with a name and a buyer requirement from 50000, then scrolls to
    /// its heading, or to its save button when end is true.
    /// </summary>
    private static async Task<bool> SalesWalkInAsync(ShellViewModel shell, StoreApi api, bool end)
    {
        await shell.NavigateAsync("settings?section=sales");
        await SettleAsync(shell);
        if (shell.Page is not SettingsViewModel settings)
        {
            return true;
        }

        // seed the walk-in fields as a shopkeeper who has set them
        settings.FillWalkIn(await api.WalkInSettingsAsync());
        settings.WalkInName = "Cash customer";
        settings.BuyerRequired = true;
        settings.BuyerRequiredFrom = "50000";
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        foreach (var viewer in Descendants<ScrollViewer>(Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject).ToList())
        {
            var heading = Descendants<TextBlock>(viewer)
                .FirstOrDefault(t => t.Text == "Walk-in customers" && t.IsVisible);
            if (heading is null)
            {
                continue;
            }

            // Resets to the top so the transforms below give content offsets, not offsets shifted
            // by an earlier scroll.
            viewer.ScrollToHome();
            viewer.UpdateLayout();
            var top = heading.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y;
            if (end)
            {
                var save = Descendants<Button>(viewer).FirstOrDefault(b => b.Content as string == "Save walk-in settings");
                if (save is not null)
                {
                    // Aligns the save button's bottom 24 px above the viewport's bottom; with its
                    // bottom at 1300 and a 700 px viewport, the offset is 624.
                    var bottomOfSave = save.TransformToAncestor(viewer).Transform(new Point(0, save.ActualHeight)).Y;
                    viewer.ScrollToVerticalOffset(Math.Max(0, bottomOfSave + 24 - viewer.ViewportHeight));
                    break;
                }
            }

            // Also reached when end is true but the save button is not found, so the view then
            // falls back to the heading.
            viewer.ScrollToVerticalOffset(Math.Max(0, top - 40));
            break;
        }

        return true;
    }

    /// <summary>
    /// Same scroll steps as the walk-in handler, for the "Retail and wholesale" section and its
    /// save button.
    /// </summary>
    private static async Task<bool> SalesPricesAsync(ShellViewModel shell, StoreApi api, bool end)
    {
        await shell.NavigateAsync("settings?section=sales");
        await SettleAsync(shell);
        if (shell.Page is not SettingsViewModel settings)
        {
            return true;
        }

        // a shop that sells by both prices, with one counter set to wholesale
        settings.FillPriceMode(await api.PriceModeSettingsAsync());
        settings.PriceBoth = true;
        if (settings.CounterPrices.Count > 1)
        {
            // Only when there are two or more counter price rows is the last one set to wholesale;
            // a single row is left on retail.
            settings.CounterPrices[^1].Wholesale = true;
        }

        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        foreach (var viewer in Descendants<ScrollViewer>(Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject).ToList())
        {
            var heading = Descendants<TextBlock>(viewer)
                .FirstOrDefault(t => t.Text == "Retail and wholesale" && t.IsVisible);
            if (heading is null)
            {
                continue;
            }

            viewer.ScrollToHome();
            viewer.UpdateLayout();
            var top = heading.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y;
            if (end)
            {
                var save = Descendants<Button>(viewer).FirstOrDefault(b => b.Content as string == "Save retail and wholesale");
                if (save is not null)
                {
                    var bottomOfSave = save.TransformToAncestor(viewer).Transform(new Point(0, save.ActualHeight)).Y;
                    viewer.ScrollToVerticalOffset(Math.Max(0, bottomOfSave + 24 - viewer.ViewportHeight));
                    break;
                }
            }

            viewer.ScrollToVerticalOffset(Math.Max(0, top - 40));
            break;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds a cart on the till from the comma-separated PRIVELIO_SNAPSHOT_CART variable and
    /// marks the bill wholesale; with the variable unset or empty it stops after navigating.
    /// </summary>
    private static async Task<bool> PosWholesaleAsync(ShellViewModel shell)
    {
        await shell.NavigateAsync("pos");
        await SettleAsync(shell);
        if (shell.Page is not PosViewModel till)
        {
            return true;
        }

        var cart = Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_CART");
        if (string.IsNullOrEmpty(cart))
        {
            return true;
        }

        // reset the sale the seeder may have left on the counter, then ring the same goods up
        till.ClearCartCommand.Execute(null);
        // Each trimmed token is submitted as a till query, in order; "a, b" submits "a" then "b".
        foreach (var token in cart.Split(','))
        {
            till.Query = token.Trim();
            await till.SubmitQueryCommand.ExecuteAsync(null);
        }

        // put the last line in a whole pack
        var packsLine = till.Lines.LastOrDefault();
        // Takes the first non-base unit of the last line; the line keeps its unit when it has
        // none.
        var pack = packsLine?.Units.FirstOrDefault(u => !u.IsBase);
        if (packsLine is not null && pack is not null)
        {
            packsLine.Unit = pack;
        }

        await Task.Delay(400);
        // The delays on both sides of switching to a wholesale bill, plus the settle, give the
        // till time to update before the frame.
        till.IsWholesaleBill = true;
        await Task.Delay(700);
        await SettleAsync(shell);
        // a bill's edit panel would hide the chip, and this frame shows the chip
        till.SelectedLine = null;
        // Stores a callback in _afterShot that clears this cart, without running it here.
        _afterShot = () => till.ClearCartCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Switches the sales list to the wholesale tier and opens its first row, if any. Single throws
    /// unless exactly one tier has the value "wholesale".
    /// </summary>
    private static async Task<bool> WholesaleBillAsync(ShellViewModel shell)
    {
        await shell.NavigateAsync("sales");
        await SettleAsync(shell);
        if (shell.Page is SalesViewModel sales)
        {
            sales.Tier = sales.Tiers.Single(t => t.Value == "wholesale");
            await Task.Delay(500);
            await SettleAsync(shell);
            var first = sales.Rows.FirstOrDefault();
            if (first is not null)
            {
                await sales.OpenCommand.ExecuteAsync(first);
            }
        }

        return true;
    }

    /// <summary>
    /// Rings the till up and opens the payment under a walk-in rule that asks for the buyer —
    /// "pay-buyer" fills the buyer's name and phone, "pay-buyer-missing" confirms without them to
    /// show the error. The cart is cleared after the shot.
    /// </summary>
    private static async Task<bool> PayBuyerAsync(ShellViewModel shell, string key)
    {
        await shell.NavigateAsync("pos");
        await SettleAsync(shell);
        if (shell.Page is not PosViewModel till)
        {
            return true;
        }

        // Same cart source and early exit as the wholesale till handler.
        var cart = Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_CART");
        if (string.IsNullOrEmpty(cart))
        {
            return true;
        }

        till.ClearCartCommand.Execute(null);
        foreach (var token in cart.Split(','))
        {
            till.Query = token.Trim();
            await till.SubmitQueryCommand.ExecuteAsync(null);
        }

        await Task.Delay(500);
        await SettleAsync(shell);

        // the rule's amount is at or below the bill's total, so the rule applies whatever the seeds carry
        var ruleAmount = till.Total >= 1_000m ? 1_000m : (till.Total >= 500m ? 500m : 100m);
        // The dialog is built directly from the settled till total and the store's payments and
        // accounts, with a walk-in rule that marks the buyer as "required" from ruleAmount.
        var dialog = new PaymentDialogViewModel(
            till.Total,
            null,
            shell.Store.Payments,
            shell.Store.MoneyAccounts,
            null,
            new WalkInSettingsDto("Cash customer", "required", ruleAmount, false, 0));

        if (key == "pay-buyer")
        {
            dialog.BuyerName = "Ali Khan";
            dialog.BuyerPhone = "0300 1234567";
        }
        else
        {
            // confirming without a buyer shows the error
            dialog.ConfirmCommand.Execute(null);
        }

        shell.Dialog = dialog;
        _afterShot = () => till.ClearCartCommand.Execute(null);
        return true;
    }
}
