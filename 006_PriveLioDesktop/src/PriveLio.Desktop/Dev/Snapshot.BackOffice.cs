/*
 * Puts the desktop app into set states for screenshots, each chosen by a string key.
 * KhataSeedAsync writes demo data through StoreApi and through the purchase screen's own view
 * model, so the screens later show real rows. BackOfficeP3DetailAsync and PrintingDetailAsync
 * navigate the shell, fill fields, start voids or test prints, and answer dialogs. The scroll
 * helpers then move the ScrollViewers inside the last open window so that one card shows. Most
 * steps await SettleAsync after a navigation or command so that the next step sees the loaded
 * page.
 */
using System.Windows;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using PriveLio.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// Finds the scroller that shows the heading (and, when given, the visible button
    /// with that caption), then brings the heading onto the sheet, or end-aligns on the
    /// button when <paramref name="end"/> is set.
    /// </summary>
    private static async Task ScrollToCardAsync(string heading, string? save = null, bool end = false)
    {
        // Yielding at ApplicationIdle lets pending layout and render work run first, so a page
        // that was just navigated to already has its scrollers and text blocks in the visual tree.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Scrollers are searched in the content of the last window in Application.Current.Windows;
        // ToList fixes the set before any scrolling changes the layout.
        foreach (var scroller in Descendants<System.Windows.Controls.ScrollViewer>(
                     ((System.Windows.Controls.ContentControl)Application.Current.Windows.OfType<Window>().Last()).Content as DependencyObject).ToList())
        {
            // Only a visible TextBlock whose text equals the heading exactly counts, so a hidden
            // copy of the same heading is passed over.
            var title = Descendants<System.Windows.Controls.TextBlock>(scroller).FirstOrDefault(t => t.Text == heading && t.IsVisible);
            if (title is null)
            {
                continue;
            }

            // With a caption given, the same scroller must also hold a visible button whose string
            // Content equals it; a button with non-string content never matches.
            var button = save is null ? null : Descendants<System.Windows.Controls.Button>(scroller)
                .FirstOrDefault(b => b.Content as string == save && b.IsVisible);
            // A scroller that shows the heading but not the button is skipped, and the search goes
            // on to the next one.
            if (save is not null && button is null)
            {
                continue;
            }

            // Scrolling home and forcing layout first means the transform measures from offset
            // zero, so the Y values below are positions in the scrollable content rather than in
            // the current view.
            scroller.ScrollToHome();
            scroller.UpdateLayout();
            var top = title.TransformToAncestor(scroller).Transform(new System.Windows.Point(0, 0)).Y;
            if (end && button is not null)
            {
                // End-align on the card's own button, so a card taller than the
                // viewport still shows its action.
                var bottom = button.TransformToAncestor(scroller)
                    .Transform(new System.Windows.Point(0, button.ActualHeight)).Y;
                // Example: a button bottom at 1200 in a 700-high viewport gives offset 1200 + 24 −
                // 700 = 524, which leaves 24 px below the button; Math.Max keeps the offset at 0
                // when the button already fits.
                scroller.ScrollToVerticalOffset(Math.Max(0, bottom + 24 - scroller.ViewportHeight));
                return;
            }

            // The heading lands 40 px below the top edge; for example, top 300 gives offset 260,
            // and a heading within the first 40 px leaves the scroller at home.
            scroller.ScrollToVerticalOffset(Math.Max(0, top - 40));
            // Only the first scroller that matches is moved; when none matches, nothing scrolls
            // and the method simply returns.
            return;
        }
    }

    /// <summary>The seeded Khata customer, as the management screens read it back.</summary>
    private static async Task<CustomerDto?> DemoCustomerAsync(StoreApi api) =>
        (await api.CustomersAsync(DemoKhataCustomer)).FirstOrDefault(c => c.Name == DemoKhataCustomer);

    /// <summary>
    /// Posts a khata sale to the seeded customer, sized from the live balance and the
    /// server's own unit price so it goes over the credit limit, and returns the
    /// credit-limit ask the server answers with. Returns null when nothing is asked.
    /// </summary>
    private static async Task<ApiException?> DemoRefusalAsync(ShellViewModel shell, StoreApi api)
    {
        // The customer comes back through the same name search the management screens use.
        var customer = await DemoCustomerAsync(api);
        // Without a credit limit on the customer, or with no khata setup on the store, nothing is
        // posted and null comes back.
        if (customer?.CreditLimit is not { } limit || shell.Store.Khata is null)
        {
            return null;
        }

        var counter = shell.Session.Counter.Id;
        // The first scan match supplies the product and unit for every line that follows.
        var match = (await api.ScanAsync("IT-MAIN-000005")).Matches[0];
        var basket = new QuoteRequest(customer.Id, null,
            [new SaleLineInput(match.ProductId, match.UnitId, 1m)], null, counter);
        // A one-unit quote gives the server's price for this customer, which sizes the count
        // below.
        var unit = await api.QuoteAsync(basket);
        // The count overshoots the remaining room by 400. Example: limit 5,000, balance 4,100 and
        // unit total 250 give (900 + 400) / 250 = 5.2, so 6. The inner Max guards against a zero
        // price, and the outer Max keeps at least one unit.
        var count = Math.Max(1m, Math.Ceiling((limit - customer.Balance + 400m) / Math.Max(1m, unit.Total)));

        var lines = new[] { new SaleLineInput(match.ProductId, match.UnitId, count) };
        // The whole basket is quoted again, so the limit check uses the server's total for the
        // full count rather than count times unit price.
        var quote = await api.QuoteAsync(new QuoteRequest(customer.Id, null, lines, null, counter));
        // If the sale would still fit inside the limit, the server would not ask anything, so the
        // sale is not posted.
        if (customer.Balance + quote.Total <= limit)
        {
            return null;
        }

        try
        {
            // The whole quoted total is tendered on account, so the sale would add to the
            // customer's khata balance.
            await api.PostSaleAsync(new PostSaleRequest(Guid.NewGuid(), counter, customer.Id, null, lines,
                new[] { new PaymentInput(TenderDto.OnAccount, quote.Total, null!) }, 0m, null));
            // If the server accepts the sale, it stays posted and no ask is returned.
            return null;
        }
        catch (ApiException error)
        {
            // Only the credit-limit warning or manager ask is returned.
            return KhataAsk.IsWarning(error) || KhataAsk.NeedsManager(error) ? error : null;
        }
    }

    /// <summary>
    /// Demo data for the khata and supplier screens, in a fixed order: a shift, then the settings,
    /// then the customer and its sales, and then two supplier bills. The customer part runs only
    /// when the customer is missing, but the two bills are posted again on every run.
    /// </summary>
    private static async Task KhataSeedAsync(ShellViewModel shell, StoreApi api)
    {
        var counter = shell.Session.Counter.Id;
        // A new shift takes the cash settings' default opening float, or 0 when none is set.
        if (await api.CurrentShiftAsync(counter) is null)
        {
            // No open shift on this counter yet.
            await api.OpenShiftAsync(new OpenShiftRequest(counter, (await api.CashSettingsAsync()).OpeningFloatDefault ?? 0m));
        }

        // The statement print settings, the policy and the cash table the screens show
        // — concurrency-gated, so read each current row before writing it back.
        var khata = await api.KhataSettingsAsync();
        // The four policy values replace whatever was stored; only the version is carried over
        // from the read.
        await api.SaveKhataSettingsAsync(new SaveKhataSettingsRequest("warn", "warn", 30, "choose_bills", khata.Version));
        var statement = await api.StatementSettingsAsync();
        // Only the footer changes, to DemoFooter; every other statement field is written back as
        // it was read.
        await api.SaveStatementSettingsAsync(new SaveStatementSettingsRequest(
            statement.Detail, statement.Show, statement.Items, DemoFooter, statement.Paper, statement.Version));
        var cash = await api.CashSettingsAsync();
        // The read cash values are kept, and true and 50,000 are supplied for the two trailing
        // fields.
        await api.SaveCashSettingsAsync(new SaveCashSettingsRequest(
            cash.OpeningFloatDefault, cash.BlindClose, cash.CountByDenomination, cash.Version,
            true, 50_000m));

        // Guarding on the customer lookup keeps a second run from adding another customer, opening
        // balance or pair of sales.
        if (await DemoCustomerAsync(api) is null)
        {
            // The boundary customer, with a credit limit and an opening balance.
            var customer = await api.SaveCustomerAsync(null, new CustomerUpsertRequest(
                DemoKhataCustomer, "0300-5550142", "Main Bazaar", "retail",
                PriceTierDto.Retail, 5_000m));
            // An opening balance of 1,800, dated 45 days before the store's business date.
            await api.PostOpeningBalanceAsync(new PostOpeningBalanceRequest(
                Guid.NewGuid(), PartyTypeDto.Customer, customer.Id, 1_800m,
                shell.Store.BusinessDate.AddDays(-45), "From the khata register"));
            // Two cash sales to the same customer; the first one's result is not used.
            await PostCreditSaleAsync("IT-MAIN-000004", 1_000m);
            // The sale screen opens only when the second product was found and its sale came back.
            if (await PostCreditSaleAsync("IT-MAIN-000005", 2_600m) is { } newer)
            {
                // The newer sale's receipt, opened from the sale screen.
                await RunOnUiAsync(async () =>
                {
                    // The detail view model is built on the UI thread with the shell's registered
                    // ReceiptPrinter and TerminalSettings.
                    await shell.OpenAsync(new SaleDetailViewModel(shell, api, shell.Session,
                        shell.Services.GetRequiredService<ReceiptPrinter>(), shell.Services.GetRequiredService<TerminalSettings>(), newer.Id));
                    await SettleAsync(shell);
                });
            }

            // A local function so that both sales share the new customer's id and the counter.
            async Task<SaleDto?> PostCreditSaleAsync(string barcode, decimal qty)
            {
                // FirstOrDefault turns a barcode with no match into a null result instead of an
                // exception.
                var match = (await api.ScanAsync(barcode)).Matches.FirstOrDefault();
                if (match is null)
                {
                    return null; // the demo product is not stocked here
                }

                var lines = new[] { new SaleLineInput(match.ProductId, match.UnitId, qty) };
                // The customer's own retail price — the same number the sale screen shows and
                // the payment defaults to.
                var quote = await api.QuoteAsync(new QuoteRequest(customer.Id, null, lines, null, counter));
                // The quote total is both the cash tendered and the value in the position after
                // the payments.
                return await api.PostSaleAsync(new PostSaleRequest(
                    Guid.NewGuid(), counter, customer.Id, null, lines,
                    new[] { new PaymentInput(TenderDto.Cash, quote.Total, null!) }, quote.Total, null));
            }
        }

        // The demo supplier's bills.
        await RunOnUiAsync(async () =>
        {
            // Bills go through the purchase screen's view model on the UI thread, the same path a
            // user takes, rather than straight through the API.
            await shell.OpenAsync(new PurchaseViewModel(shell, api, shell.Session));
            await SettleAsync(shell);
            var page = (PurchaseViewModel)shell.Page;
            // The supplier is picked by name; if DemoSupplier is not in the list, Supplier is set
            // to null.
            page.Supplier = page.Suppliers.FirstOrDefault(s => s.Name == DemoSupplier);
            page.InvoiceNo = "GT-2026-0930A";
            // Only the first line is filled: its first unit, with quantity and cost as typed text.
            // This bill is 20 × 2,400.00 = 48,000 with 30,000.00 paid.
            page.Lines[0].Unit = page.Lines[0].Units[0];
            page.Lines[0].Qty = "20";
            page.Lines[0].UnitCost = "2,400.00";
            page.Paid = "30,000.00";
            // The post command is awaited and then settled before the next bill opens a fresh
            // screen.
            await page.PostCommand.ExecuteAsync(null);
            await SettleAsync(shell);
        });
        await RunOnUiAsync(async () =>
        {
            // The second bill follows the same steps: 10 × 2,350.00 = 23,500 with 15,000.00 paid.
            await shell.OpenAsync(new PurchaseViewModel(shell, api, shell.Session));
            await SettleAsync(shell);
            var page = (PurchaseViewModel)shell.Page;
            page.Supplier = page.Suppliers.FirstOrDefault(s => s.Name == DemoSupplier);
            page.InvoiceNo = "GT-2026-1005A";
            page.Lines[0].Unit = page.Lines[0].Units[0];
            page.Lines[0].Qty = "10";
            page.Lines[0].UnitCost = "2,350.00";
            page.Paid = "15,000.00";
            await page.PostCommand.ExecuteAsync(null);
            await SettleAsync(shell);
        });
        // The shell's status is refreshed after all the writes above.
        await shell.RefreshStatusAsync();
    }

    /// <summary>
    /// Brings the back-office draft and void screens into the state a photo shows.
    /// Returns false for an unknown key.
    /// </summary>
    private static async Task<bool> BackOfficeP3DetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Every known key returns true even when the page that opens is not the expected view
        // model; only the default case returns false.
        switch (key)
        {
            // The purchasing page loads its first draft, if it has one.
            case "purchase-draft":
                await shell.NavigateAsync("purchasing");
                await SettleAsync(shell);
                if (shell.Page is PurchaseViewModel draftStockIn
                    && draftStockIn.Drafts.FirstOrDefault() is { } draft)
                {
                    await draftStockIn.LoadDraftAsync(draft.Id);
                    await SettleAsync(shell);
                }

                return true;
            case "purchases-drafts":
            case "stock-adjustments-drafts":
            case "expenses-drafts":
                // Trimming the suffix gives the route, so "stock-adjustments-drafts" becomes
                // "stock-adjustments".
                await shell.NavigateAsync(key[..^"-drafts".Length]);
                await SettleAsync(shell);
                // Whichever of the three list pages opened is switched to its drafts view.
                if (shell.Page is PurchasesViewModel drafts)
                {
                    drafts.View = "drafts";
                }
                else if (shell.Page is StockAdjustmentsViewModel drivingShrink)
                {
                    drivingShrink.View = "drafts";
                }
                else if (shell.Page is ExpensesViewModel expensePad)
                {
                    expensePad.View = "drafts";
                }

                // A fixed 400 ms wait comes before the second settle.
                await Task.Delay(TimeSpan.FromMilliseconds(400));
                await SettleAsync(shell);
                return true;
            case "adjustment-draft":
            case "expense-draft":
                // Both draft keys open the page's first draft, if there is one.
                await shell.NavigateAsync(key == "adjustment-draft" ? "stock-adjustments" : "expenses");
                await SettleAsync(shell);
                if (shell.Page is StockAdjustmentsViewModel driving
                    && driving.Drafts.FirstOrDefault() is { } shrink)
                {
                    driving.OpenDraftCommand.ExecuteAsync(shrink);
                }
                else if (shell.Page is ExpensesViewModel driven
                    && driven.Drafts.FirstOrDefault() is { } pad)
                {
                    driven.OpenDraftCommand.ExecuteAsync(pad);
                }

                // This fixed 900 ms wait is all that follows the opening of the draft; no settle
                // runs in this case.
                await Task.Delay(TimeSpan.FromMilliseconds(900));
                return true;
            case "purchase-voided":
            case "purchase-void":
            case "purchase-void-confirm":
                await shell.NavigateAsync("purchases");
                await SettleAsync(shell);
                // The bill posted from the GT-2026-0930 invoice in the seed is preferred; failing
                // that, the first posted bill is used.
                if (shell.Page is PurchasesViewModel ledger
                    && (ledger.Bills.FirstOrDefault(b => b.Status == "posted"
                            && (b.SupplierInvoiceNo?.StartsWith("GT-2026-0930", StringComparison.Ordinal) ?? false))
                        ?? ledger.Bills.FirstOrDefault(b => b.Status == "posted")) is { } bill)
                {
                    await ledger.OpenAsync(bill.Id);
                    await SettleAsync(shell);
                    // The void command's task is passed on unawaited, so the reason dialog it
                    // raises can be answered before the task is awaited.
                    await VoidDialogsAsync(shell, ledger.VoidCommand.ExecuteAsync(null), key,
                        "Delivered to the other branch by mistake (demo)");
                }

                return true;
            case "adjustment-void":
            case "adjustment-void-confirm":
            case "adjustment-voided":
                // One demo adjustment of their own, so voiding it leaves the other
                // demo stock as it was.
                var matchbox = (await api.ProductsAsync("Matchbox", 1, 1)).Items.FirstOrDefault();
                // With no Matchbox product, nothing is posted and the key still counts as handled.
                if (matchbox is not null)
                {
                    // An increase of 2 base units, with 8 in the position after the quantity,
                    // posted just before the void so the void only touches this new row.
                    var posted = await api.PostAdjustmentAsync(new PostStockAdjustmentRequest(
                        Guid.NewGuid(), AdjustmentKindDto.Increase,
                        new[]
                        {
                            new StockAdjustmentLineInput(
                                matchbox.Id, matchbox.Units.Single(u => u.IsBase).Id, 2m,
                                8m, null, null, null, null),
                        },
                        "Found behind the counter (demo)"));
                    await shell.NavigateAsync("stock-adjustments");
                    await SettleAsync(shell);
                    if (shell.Page is StockAdjustmentsViewModel page)
                    {
                        // The row opened is the adjustment just posted, not the first one in the
                        // list.
                        await page.OpenRowCommand.ExecuteAsync(posted);
                        await SettleAsync(shell);
                        await VoidDialogsAsync(shell, page.VoidCommand.ExecuteAsync(null), key,
                            "Counted twice (demo)");
                    }
                }

                return true;
            case "expense-voided":
            case "expense-void":
            case "expense-void-confirm":
                // A 350 cash transport expense is posted, and it is then found again on the
                // expenses page by its movement id.
                var counted = await api.PostExpenseAsync(new PostExpenseRequest(
                    Guid.NewGuid(), "transport", 350m, TenderDto.Cash, null,
                    "Courier (demo)", null, null, null, null, null));
                await shell.NavigateAsync("expenses");
                await SettleAsync(shell);
                if (shell.Page is ExpensesViewModel till
                    && till.Rows.FirstOrDefault(r => r.Movement.Id == counted.Id) is { } row)
                {
                    // The row is passed to the void command, unlike the purchase and adjustment
                    // voids, which act on the opened record.
                    await VoidDialogsAsync(shell, till.VoidCommand.ExecuteAsync(row), key,
                        "Charged twice by the courier (demo)");
                }

                return true;
            case "supplier-statement":
                // The statement key relies on the tab the supplier file opens with, because
                // OpenDemoSupplierAsync sets no tab for "statement".
                await OpenDemoSupplierAsync(shell, "statement");
                return true;
            default:
                return false;
        }
    }

    /// <summary>The supplier screen, loaded straight onto the demo supplier's file,
    /// on the given tab.</summary>
    private static async Task<SuppliersViewModel?> OpenDemoSupplierAsync(ShellViewModel shell, string tab)
    {
        // The suppliers route always loads first, whatever tab is wanted.
        await shell.NavigateAsync("suppliers");
        await SettleAsync(shell);
        // Returns null when the page is not the supplier screen or has no supplier with the demo
        // name.
        if (shell.Page is not SuppliersViewModel suppliers
            || suppliers.Suppliers.FirstOrDefault(s => s.Name == DemoSupplier) is not { } supplier)
        {
            return null;
        }

        await suppliers.OpenAsync(supplier);
        await SettleAsync(shell);
        // Any tab other than "statement" is set explicitly, then given 400 ms and a settle to
        // draw.
        if (tab != "statement")
        {
            suppliers.Tab = tab;
            await Task.Delay(TimeSpan.FromMilliseconds(400));
            await SettleAsync(shell);
        }

        return suppliers;
    }

    /// <summary>Answers the reason prompt with a demo reason, waits for the print host
    /// to settle, then for the void itself.</summary>
    private static async Task VoidDialogsAsync(ShellViewModel shell, Task voiding, string key, string reasonText)
    {
        // The reason prompt is the shell's dialog; it is answered in its own field.
        await WaitForAsync(() => shell.Dialog is ReasonDialogViewModel, TimeSpan.FromSeconds(15));
        // The type is checked again after the wait, so no reason is filled in when no reason
        // dialog is showing.
        if (shell.Dialog is ReasonDialogViewModel reason)
        {
            reason.Reason = reasonText;
        }

        // The console lines mark each stage with its key.
        Console.WriteLine("[snapshot] reason given " + key);
        // The void task is awaited only after its reason has been filled in.
        await voiding;
        await SettleAsync(shell);
        Console.WriteLine("[snapshot] after void " + key + " settle");
    }

    /// <summary>
    /// The ten keys for the printer, receipt and label settings screens; any other key gives false.
    /// </summary>
    private static bool IsPrintingKey(string key) => key is
        "settings-printers" or "settings-printers-paper" or "settings-printers-end" or
        "settings-receipt-look" or "settings-receipt-urdu" or "settings-printers-test" or
        "settings-receipt-large" or
        "settings-labels" or "settings-labels-end" or "settings-labels-new";

    /// <summary>
    /// Picks the scrollers whose page holds a button with this caption.
    /// </summary>
    private static System.Func<System.Windows.Controls.ScrollViewer, bool> PageWith(string button) =>
        scroller => Descendants<System.Windows.Controls.Button>(scroller).Any(b => b.Content as string == button);

    /// <summary>
    /// Puts every scroller in the last window back at its top, so that later offsets are measured
    /// from a known start.
    /// </summary>
    private static async Task ScrollHomeAsync()
    {
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        foreach (var scroller in Descendants<System.Windows.Controls.ScrollViewer>(
                     ((System.Windows.Controls.ContentControl)Application.Current.Windows.OfType<Window>().Last()).Content as DependencyObject).ToList())
        {
            scroller.ScrollToHome();
            scroller.UpdateLayout();
        }
    }

    /// <summary>
    /// Moves the matching scrollers up by the given amount, stopping at the top; for example,
    /// offset 150 moved back by 200 ends at 0.
    /// </summary>
    private static async Task ScrollBackAsync(System.Func<System.Windows.Controls.ScrollViewer, bool> which, double by)
    {
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        foreach (var scroller in Descendants<System.Windows.Controls.ScrollViewer>(
                     ((System.Windows.Controls.ContentControl)Application.Current.Windows.OfType<Window>().Last()).Content as DependencyObject).Where(which).ToList())
        {
            scroller.ScrollToVerticalOffset(Math.Max(0, scroller.VerticalOffset - by));
            scroller.UpdateLayout();
        }
    }

    /// <summary>
    /// Opens the settings section for a printing key and sets it up. Keys starting with
    /// "settings-printers" open the printer section, keys starting with "settings-labels" open
    /// labels, and any other key opens receipts. It returns true even if the settings page fails to
    /// open.
    /// </summary>
    private static async Task<bool> PrintingDetailAsync(ShellViewModel shell, string key)
    {
        // Each key opens its own settings section.
        var section = key.StartsWith("settings-printers", StringComparison.Ordinal) ? "printer"
            : key.StartsWith("settings-labels", StringComparison.Ordinal) ? "labels"
            : "receipts";
        await shell.NavigateAsync("settings?section=" + section);
        await SettleAsync(shell);
        if (shell.Page is not SettingsViewModel settings)
        {
            return true;
        }

        // Network printers are hidden and every scroller goes home before the per-key changes, so
        // each scroll below starts from the top.
        HideNetworkPrinters(settings);
        await ScrollHomeAsync();
        switch (key)
        {
            case "settings-printers-paper":
                // The receipt printer's paper, columns, copies and left margin,
                // scrolled to where Print test page lives.
                settings.Printers.Paper = settings.Printers.PaperChoices.First(c => c.Value == "58");
                settings.Printers.Chars = settings.Printers.CharsChoices.First(c => c.Value == "32");
                settings.Printers.Copies = settings.Printers.CopyChoices.First(c => c.Value == "1");
                // The left margin is set as the text "2".
                settings.Printers.ReceiptLeftMargin = "2";
                // End-aligned on the Print test page button, so that button is visible even when
                // the card is taller than the view.
                await ScrollToCardAsync("Receipt printer", "Print test page", true);
                break;
            case "settings-printers-end":
                // The foot of the printers page, with its Save button.
                await ScrollToEndAsync(PageWith("Save printers"));
                // Only scrollers whose page holds a Save printers button are scrolled.
                break;
            case "settings-printers-test":
                // A network printer at 127.0.0.1:9, which refuses at once without
                // touching a real printer, so the test print shows its failure result.
                settings.Printers.PrinterChoice = settings.Printers.PrinterChoices.First(c => c.Value == "network");
                // The address is set after the network choice, the order in which a user fills
                // them.
                settings.Printers.PrinterAddress = "127.0.0.1:9";
                // The test print is awaited, so its failure result is on the page before the
                // scroll.
                await settings.Printers.PrintTestCommand.ExecuteAsync("text");
                await ScrollToCardAsync("Label printer on this PC", "Print test label", false);
                // From the label card's position, the printers page is moved back 200 px.
                await ScrollBackAsync(PageWith("Save printers"), 200); // result + its action, one sheet
                break;
            case "settings-labels-new":
                // The new roll is taken to be the last layout, and is filled in only if a layout
                // exists.
                settings.Labels.AddRollCommand.Execute(null);
                if (settings.Labels.Layouts.LastOrDefault() is { } newSize)
                {
                    newSize.Name = "Shelf edge 38 × 25 mm";
                    newSize.Width = "38";
                    newSize.Height = "25";
                    newSize.ShowUrduName = true;
                }

                // End-aligned on the Save label layouts button, so the new size's card and its
                // Save button show together.
                await ScrollToCardAsync("Label layouts", "Save label layouts", true);
                break;
            case "settings-labels-end":
                // The foot of the label layouts page, with its Save button.
                await ScrollToEndAsync(PageWith("Save label layouts"));
                break;
            case "settings-printers":
            case "settings-labels":
                // The section as it opens.
                break;
            default:
                // The receipt keys fall here. settings-receipt-urdu picks "ur" and "urdu", and the
                // others pick "both"; settings-receipt-large picks a large font, and the others a
                // normal one.
                settings.Language = settings.LanguageChoices.First(c => c.Value
                    == (key == "settings-receipt-urdu" ? "ur" : "both"));
                settings.ItemNames = settings.ItemNameChoices.First(c => c.Value
                    == (key == "settings-receipt-urdu" ? "urdu" : "both"));
                settings.FontSize = settings.FontSizeChoices.First(c => c.Value
                    == (key == "settings-receipt-large" ? "large" : "normal"));
                // A sample logo is set for every receipt key, so the logo area is never empty.
                UseSampleLogo(settings);
                // Layout settles a frame after the controls change.
                await Task.Delay(TimeSpan.FromMilliseconds(300));
                // Not end-aligned, so the card's heading sits 40 px below the top.
                await ScrollToCardAsync("Language, size and logo", "Choose image…", false);
                break;
        }

        // Every key ends with one final settle before reporting that it was handled.
        await SettleAsync(shell);
        return true;
    }
}
