/*
 * Stages the held-bill, inheritance and inventory-guide screenshots. Each group has a detail
 * method that returns whether it owns the key. The held-bill seed writes real data through the
 * store server: it saves policies, holds bills, claims one bill from a second login and discards
 * another. Other cases navigate the shell, wait for it to settle, then fill pages or dialogs with
 * demo lines looked up by exact product title. Where a shot changes something that must be undone,
 * such as a folded sidebar or an open confirm prompt, the undo is stored in _afterShot. Scrolling
 * works on the WPF visual tree of the last window in the application's window list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Screenshot harness: stages demo data and leaves pages and dialogs open in the shape the guide screenshots show.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>Held-bill snapshots: "held-seed" stages the demo bills; the "settings-sales-held*" keys scroll the
    /// Sales settings page to the held-bill rules; "pos-held-list" leaves the filled Resume dialog open (selecting a
    /// note-bearing bill that can still be resumed); "shift-close-held" leaves the settle dialog open for the
    /// terminal's counter; and "reports-held-discarded" opens the held-discarded tab. Returns whether the key was
    /// one of them.</summary>
    private static async Task<bool> HeldBillDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Known keys return true even when a page or product is missing; only the default branch
        // returns false.
        switch (key)
        {
            case "held-seed":
                await HeldSeedAsync(shell, api);
                // Leave the shell on the POS page.
                await shell.NavigateAsync("pos");
                return true;
            case "settings-sales-held":
            case "settings-sales-held-end":
                // Both held-settings keys share one method; the "-end" suffix switches it from the
                // heading to the Save button.
                return await SalesHeldAsync(shell, api, key.EndsWith("-end", StringComparison.Ordinal));
            case "pos-held-list":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // The null-forgiving operator assumes a signed-in session; the counter id is used
                // both for the server's list and for the local cart store's held bills.
                var counter = shell.Session!.Counter.Id;
                var heldList = await api.HeldBillsAsync(counter);
                // The dialog receives two sources: the server's held bills for this counter and
                // those kept locally by CartStore for the same counter.
                var vm = new HeldBillsDialogViewModel(shell, api, shell.Session, heldList,
                    shell.Services.GetRequiredService<PriveLio.Desktop.Services.CartStore>().Held(counter),
                    HeldBillsDialogViewModel.Purpose.Resume, counter, null);
                // Prefers a bill that has a note and can still be resumed; if none qualifies, the
                // dialog's own initial selection is kept.
                vm.Selected = vm.Rows.FirstOrDefault(r => r.HasNote && r.CanResume) ?? vm.Selected;
                shell.Dialog = vm;
                return true;
            case "shift-close-held":
                await shell.NavigateAsync("daybook");
                await SettleAsync(shell);
                var count = shell.Session!.Counter.Id;
                var heldClose = await api.HeldBillsAsync(count);
                // The settle dialog is limited to bills flagged HeldOffline, and it gets an empty
                // local list, so only those server rows appear.
                var unsettled = heldClose.Items.Where(h => h.HeldOffline).ToList();
                shell.Dialog = new HeldBillsDialogViewModel(shell, api, shell.Session,
                    heldClose with { Items = unsettled }, [], HeldBillsDialogViewModel.Purpose.Settle, count, null);
                return true;
            case "reports-held-discarded":
                // The tab is chosen through a query string on the route; the extra 400 ms wait
                // follows the settle.
                await shell.NavigateAsync("reports?tab=held-discarded");
                await SettleAsync(shell);
                await Task.Delay(400);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Reseeds the demo held bills the guide screenshots show: under the discard-after policy a stale bill
    /// left on another device on the first counter; then, under the settle-at-close policy with a five-bill cap,
    /// note-bearing bills on both counters, one of them claimed by the second counter and one discarded.</summary>
    private static async Task HeldSeedAsync(ShellViewModel shell, StoreApi api)
    {
        // Assumes the store has at least one counter. With a single counter, the "second" counter
        // falls back to the first, so every bill lands on it.
        var counters = shell.Store.Counters;
        var counterOne = counters[0].Id;
        var counterTwo = counters.Count > 1 ? counters[1].Id : counterOne;

        var rules = await api.HeldBillSettingsAsync();
        // Each save is passed the version from the previous read or save, and its result replaces
        // rules, so the later save carries the current version.
        rules = await api.SaveHeldBillSettingsAsync(new SaveHeldBillSettingsRequest("any_counter", null, "optional",
            "discard_after", 2, rules.Version));
        // This bill is held under the discard-after policy and is backdated five hours from now,
        // so it is already old when the list is next read.
        await api.HoldBillAsync(new HoldBillRequest(Guid.NewGuid(), counterOne, null, null,
            [await Line(api, "IT-MAIN-000007", 2), await Line(api, "IT-MAIN-000008", 1)],
            "Left at the counter this morning", null, null, null,
            DateTime.UtcNow.AddHours(-5), true));
        await api.HeldBillsAsync(counterOne);

        // The policy is switched to settle-at-close with a cap of five before the note-bearing
        // bills are held, so they are created under the new rules.
        rules = await api.SaveHeldBillSettingsAsync(new SaveHeldBillSettingsRequest("any_counter", 5, "optional",
            "settle_at_close", null, rules.Version));
        // The second line is a weighed quantity of 0.625 with a scale measure attached, which
        // gives the guide a loose-weight row.
        await HoldAt(api, counterOne, "Aslam bhai, blue shirt",
            await Line(api, "IT-MAIN-000004", 2), await Line(api, "IT-MAIN-000001", 0.625m, new LineMeasureInput("scale", "SIMULATOR")));

        await HoldAt(api, counterOne, "Mrs. Rehana, back after the pharmacy",
            await Line(api, "IT-MAIN-000005", 1), await Line(api, "IT-MAIN-000009", 3), await Line(api, "IT-MAIN-000010", 2));

        // The returned bill is kept so its id can be claimed by the second counter below.
        var taken = await HoldAt(api, counterOne, "Kamran (school van)", await Line(api, "IT-MAIN-000006", 4));

        // This bill is deliberately held without a note, so the resume list has rows both with and
        // without notes.
        await HoldAt(api, counterOne, null, await Line(api, "IT-MAIN-000011", 1));
        await HoldAt(api, counterTwo, "Tailor shop order", await Line(api, "IT-MAIN-000004", 1), await Line(api, "IT-MAIN-000008", 2));

        // Claim the taken bill on the second counter, borrowing the snapshot's credential for this one call.
        var password = Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_PASSWORD") ?? string.Empty;
        // A separate StoreApi instance holds its own token, so logging in as the cashier does not
        // replace the main api's session.
        var tillTwoStore = new StoreApi(shell.Services.GetRequiredService<PriveLio.Desktop.Services.TerminalSettings>());
        try
        {
            // The login's token is assigned before the claim, so the claim is sent as that cashier
            // from the named device.
            tillTwoStore.Token = (await tillTwoStore.LoginAsync(new LoginRequest("cashier", password,
                "snapshot-counter-2"))).Token;
            await tillTwoStore.ClaimHeldBillAsync(taken.Id, counterTwo);
        }
        catch (ApiException)
        {
            // If the cashier login or the claim fails with ApiException, the same claim is made
            // through the main session, so the bill still ends up on the second counter.
            await api.ClaimHeldBillAsync(taken.Id, counterTwo);
        }

        // One genuinely discarded bill.
        var waitingLeave = await HoldAt(api, counterOne, "Blue carry bag", await Line(api, "IT-MAIN-000005", 2), await Line(api, "IT-MAIN-000011", 2));
        // Holding and then discarding with a reason leaves a real discarded record for the
        // held-discarded report.
        await api.DiscardHeldBillAsync(waitingLeave.Id, new DiscardHeldBillRequest(counterOne, "Customer left without paying"));

        // Refreshes the shell's status once all the writes are done, so it reflects the new held
        // bills.
        await shell.RefreshStatusAsync();
    }

    /// <summary>The shell's Sales settings with the held-bill rules filled from the live values and then switched
    /// on, scrolled to the Held bills heading; <paramref name="end"/> shows its Save button instead of its heading.
    /// Returns true also when the Sales page never built.</summary>
    private static async Task<bool> SalesHeldAsync(ShellViewModel shell, StoreApi api, bool end)
    {
        // Navigates directly rather than through SettingsPageAsync, but checks the same way
        // whether the settings view model arrived.
        await shell.NavigateAsync("settings?section=sales");
        await SettleAsync(shell);
        if (shell.Page is not PriveLio.Desktop.ViewModels.SettingsViewModel settings)
        {
            return true;
        }

        // Live held-bill settings are loaded first; then every rule the guide describes is forced
        // on, with a cap of "5".
        settings.FillHeldBills(await api.HeldBillSettingsAsync());
        settings.HeldAnyCounter = true;
        settings.HeldLimited = true;
        settings.HeldMax = "5";
        settings.HeldNoteRequired = true;
        settings.HeldSettle = true;
        // Yielding until the dispatcher is idle lets the view render the new values before the
        // visual tree is searched for the heading.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

        // The root is the content of the last window in Application.Current.Windows; if that
        // content is not a DependencyObject, root is null.
        var root = Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject;
        foreach (var viewer in Descendants<ScrollViewer>(root).ToList())
        {
            // Only a visible "Held bills" heading counts, so a viewer holding a hidden copy is
            // skipped.
            var heading = Descendants<TextBlock>(viewer).FirstOrDefault(t => t.Text == "Held bills" && t.IsVisible);
            if (heading is null)
            {
                continue;
            }

            // Scrolling to the top and updating layout before measuring makes the heading's offset
            // relative to the viewer equal its position in the content. Without it, the current
            // scroll offset would skew the result.
            viewer.ScrollToHome();
            viewer.UpdateLayout();
            var top = heading.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y;
            if (end)
            {
                var save = Descendants<Button>(viewer).FirstOrDefault(b => b.Content as string == "Save held bills");
                if (save is not null)
                {
                    var bottom = save.TransformToAncestor(viewer).Transform(new Point(0, save.ActualHeight)).Y;
                    // Puts the Save button's bottom edge 24 pixels above the viewport's bottom.
                    // For example, a bottom at 1500 in a 600-high viewport gives an offset of 924,
                    // and the offset is clamped at 0 for short content.
                    viewer.ScrollToVerticalOffset(Math.Max(0, bottom + 24 - viewer.ViewportHeight));
                    break;
                }
            }

            // Also reached when end was asked for but no Save button was found. A heading at 700
            // scrolls to 660, and a heading at 20 is clamped to 0.
            viewer.ScrollToVerticalOffset(Math.Max(0, top - 40));
            // Only the first viewer containing the heading is scrolled.
            break;
        }

        return true;
    }

    /// <summary>Whether a key is one of the inheritance-detail screenshots.</summary>
    private static bool IsInheritanceKey(string key) =>
        key is "settings-inherited-sales" or "settings-inherited-receipts" or "settings-inherited-keep-own";

    /// <summary>Sales (or Receipts) settings with the inheritance rows loaded. The keep-own key starts keeping a
    /// counter's own value on the first row that allows it and leaves the confirm prompt open for the shot,
    /// cancelling it afterwards.</summary>
    private static async Task<bool> InheritanceDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // The receipts key opens the receipts section; both other inheritance keys open sales.
        var settings = await SettingsPageAsync(shell, key == "settings-inherited-receipts" ? "receipts" : "sales");
        if (settings is null)
        {
            return true;
        }

        // Inheritance rows are loaded explicitly, then the shell settles again before a row is
        // picked.
        await settings.LoadInheritanceAsync();
        await SettleAsync(shell);

        if (key == "settings-inherited-keep-own")
        {
            var keep = settings.InheritanceRows.FirstOrDefault(r => r.CanKeepOwn);
            if (keep is not null)
            {
                // The command's task is not awaited here. The fixed 400 ms delay gives it time to
                // open the confirm prompt before the dialog is read.
                keep.KeepOwnCommand.ExecuteAsync(null);
                await Task.Delay(400);
                var asked = shell.Dialog as ConfirmDialogViewModel;
                // The cancel runs after the shot. If the shell's dialog was not a
                // ConfirmDialogViewModel, asked is null and the callback does nothing.
                _afterShot = () => asked?.Cancel();
            }
        }

        return true;
    }

    /// <summary>Whether a key is one of the inventory-guide screenshots.</summary>
    private static bool IsInventoryGuideKey(string key) => key.StartsWith("inv-", StringComparison.Ordinal);

    /// <summary>A seeded catalogue row by its (exact) title, prefetched through the same product search the
    /// pickers use so its barcodes and units are populated.</summary>
    private static async Task<ProductSummaryDto?> Item(StoreApi api, string title) =>
        (await api.ProductsAsync(title, 1, 10)).Items.FirstOrDefault(p => p.Title == title);

    /// <summary>The inventory-guide screenshots: the stock adjustment, purchase, scale and stock-count forms and
    /// the product pages, filled with demo values.</summary>
    private static async Task<bool> InventoryGuideDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Each case that adds products skips any title that Item cannot find, so a missing product
        // only shortens the form.
        switch (key)
        {
            case "inv-opening-stock":
                await shell.NavigateAsync("stock");
                await SettleAsync(shell);
                var dialog = new StockAdjustmentDialogViewModel(api, AdjustmentKindDto.Opening);
                // Quantities and costs are strings because the dialog's line fields are text
                // inputs.
                foreach (var (title, qty, cost) in new[] { ("Aam sindhri", "25", "240"), ("Podina gaddi", "30", "10") })
                {
                    if (await Item(api, title) is { } product)
                    {
                        await dialog.AddProductCommand.ExecuteAsync(product);
                        // Lines[^1] is taken to be the line that AddProductCommand has just added
                        // for this product.
                        dialog.Lines[^1].Qty = qty;
                        dialog.Lines[^1].UnitCost = cost;
                    }
                }

                shell.Dialog = dialog;
                return true;

            case "inv-wastage":
                await shell.NavigateAsync("stock-adjustments");
                await SettleAsync(shell);
                // The decrease dialog gets a reason in the object initializer before any lines are
                // added.
                var wastage = new StockAdjustmentDialogViewModel(api, AdjustmentKindDto.Decrease)
                {
                    Reason = "Gal gaye, phenk diye"
                };
                foreach (var (title, qty) in new[] { ("Tamatar", "2.5"), ("Kela", "8") })
                {
                    if (await Item(api, title) is { } product)
                    {
                        await wastage.AddProductCommand.ExecuteAsync(product);
                        wastage.Lines[^1].Qty = qty;
                    }
                }

                shell.Dialog = wastage;
                return true;

            case "inv-item-peti":
                await shell.NavigateAsync("catalog");
                await SettleAsync(shell);
                if (await Item(api, "Seb kala kulu") is { } apple)
                {
                    var editor = new ProductEditorViewModel(api, await api.ProductAsync(apple.Id), false,
                        false, false, null);
                    // The editor is loaded before it is assigned to the shell, and every scroll
                    // viewer is then scrolled to its end once layout is idle.
                    await editor.LoadAsync();
                    shell.Dialog = editor;
                    await ScrollToEndAsync(_ => true);
                }

                return true;

            case "inv-receipt" or "inv-receipt-charges":
                var terminal = shell.Services.GetRequiredService<PriveLio.Desktop.Services.TerminalSettings>();
                // The current sidebar state is saved before it is forced compact. It is restored
                // at once if the purchase page did not appear, and otherwise by the _afterShot
                // callback after the shot.
                var folded = terminal.SidebarCompact;
                terminal.SidebarCompact = true;
                await shell.NavigateAsync("purchasing");
                await SettleAsync(shell);
                if (shell.Page is not PurchaseViewModel receipt) { terminal.SidebarCompact = folded; return true; }

                // Falls back to whichever supplier the page already had if none has the guide
                // supplier's name; the unit below falls back the same way.
                receipt.Supplier = receipt.Suppliers.FirstOrDefault(s => s.Name == GuideSupplier) ?? receipt.Supplier;
                receipt.InvoiceNo = "DMT-1057";
                foreach (var (title, unit, qty, cost) in new[]
                         {
                             ("Seb kala kulu", "PETI", "3", "5100"),
                             ("Aloo", "KG", "120", "58"),
                             ("Piaz", "KG", "80", "106"),
                             ("Tamatar", "KG", "35", "118")
                         })
                {
                    if (await Item(api, title) is { } product)
                    {
                        await receipt.AddProductCommand.ExecuteAsync(product);
                        var line = receipt.Lines[^1];
                        line.Unit = line.Units.FirstOrDefault(u => u.Code == unit) ?? line.Unit;
                        line.Qty = qty;
                        line.UnitCost = cost;
                    }
                }

                var charges = new PurchaseChargeInput[]
                {
                    new("freight", 1200m, true, "Truck from the mandi"),
                    new("loading", 300m, false, "Loaders", TenderDto.Cash)
                };
                // SetCharges is non-public, so it is found by name through reflection and invoked
                // with the charges and the "value" method. The null-forgiving operator means a
                // missing method throws at Invoke.
                typeof(PurchaseViewModel).GetMethod("SetCharges",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(receipt, [charges, "value"]);
                receipt.Paid = "15000";
                receipt.PaidWith = TenderDto.Cash;

                // Only the charges key opens the dialog. It is built from the receipt's own lines,
                // with a Qty that fails to parse counting as 0.
                if (key == "inv-receipt-charges")
                {
                    shell.Dialog = new PurchaseChargesDialogViewModel(
                        charges, "value",
                        receipt.Lines.Select(l => (l.DisplayTitle, l.Net, Parse.Decimal(l.Qty) ?? 0m)).ToList());
                }

                // Put the sidebar back after the shot.
                _afterShot = () => terminal.SidebarCompact = folded;
                return true;

            case "inv-scale-card":
            case "inv-scale-review":
                // Both scale keys open the scales settings section and wait a further 800 ms
                // before reading the billing scales.
                var scalePage = await SettingsPageAsync(shell, "scales");
                if (scalePage is null)
                {
                    return true;
                }

                await Task.Delay(800);
                var scales = await api.BillingScalesAsync();
                if (key == "inv-scale-review")
                {
                    // The review opens on the first scale only, with its first record selected;
                    // with no scales, no dialog is opened.
                    if (scales.FirstOrDefault() is { } scale)
                    {
                        var review = new BillingScaleRecordsViewModel(api, scale, "review");
                        await review.LoadAsync();
                        review.Selected = review.Records.FirstOrDefault();
                        shell.Dialog = review;
                    }

                    return true;
                }

                // Only the page's list is changed: simulator scales are shown as TCP connections
                // that answer, via with copies. All other scales pass through as they are.
                scalePage.Scales.Billing.Fill(scales.Select(s => s.Connection == "simulator"
                    ? s with { Connection = "tcp", Host = "192.168.1.150", Status = s.Status with { State = "ok", StateText = "Answering" } }
                    : s));
                return true;

            case "inv-new-count":
                await shell.NavigateAsync("stock-counts");
                await SettleAsync(shell);
                // The count dialog is given a demo name and an empty query before LoadAsync runs.
                var count = new NewStockCountDialogViewModel(api) { Name = "Hafta-war ginti (demo)", Query = string.Empty };
                await count.LoadAsync();
                shell.Dialog = count;
                return true;

            case "inv-item-page":
                await shell.NavigateAsync("catalog");
                await SettleAsync(shell);
                if (await Item(api, "Tamatar") is { } tomato)
                {
                    // The product page is opened through the shell with "catalog" passed as its
                    // origin. After settling and a 600 ms wait, every viewer is scrolled to its
                    // end.
                    await shell.OpenAsync(ProductPageViewModel.For(shell, tomato.Id, "catalog"));
                    await SettleAsync(shell);
                    await Task.Delay(600);
                    await ScrollToEndAsync(_ => true);
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>Whether a key is one of the khata / payments screenshots.</summary>
    private static bool IsKhataKey(string key) =>
        key is "khata-seed" or "settings-khata" or "pay-khata-over" or "settings-khata-end" or "pos-khata-approval"
            or "settings-statements" or "settings-statements-end" or "settings-money-accounts" or "settings-cash-approval"
            or "settings-expense-categories" or "expense-category-add" or "money-opening-adjust"
            or "money-account-add" or "pos-khata-warning" or "sale-detail-khata" or "khata-statement"
            or "khata-pay-bills" or "khata-unpaid" or "khata-statement-print" or "cash-approval";

    /// <summary>
    /// Navigates to a settings section and settles; returns null when the page reached is not the
    /// settings view model, which callers treat as a handled key.
    /// </summary>
    private static async Task<PriveLio.Desktop.ViewModels.SettingsViewModel?> SettingsPageAsync(ShellViewModel shell, string section)
    {
        await shell.NavigateAsync("settings?section=" + section);
        await SettleAsync(shell);
        return shell.Page as PriveLio.Desktop.ViewModels.SettingsViewModel;
    }

    /// <summary>Scrolls every matching scroll viewer of the topmost window to its end once layout has settled.</summary>
    private static async Task ScrollToEndAsync(Func<ScrollViewer, bool> which)
    {
        // Yielding until idle lets the newly shown content lay out before the viewers are found.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // As in the held-settings scroll, this uses the last window in the application's list,
        // which can be a dialog window.
        var root = Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject;
        foreach (var viewer in Descendants<ScrollViewer>(root).Where(which).ToList())
        {
            // UpdateLayout after each ScrollToEnd applies the new offset before the next viewer is
            // handled.
            viewer.ScrollToEnd();
            viewer.UpdateLayout();
        }
    }
}
