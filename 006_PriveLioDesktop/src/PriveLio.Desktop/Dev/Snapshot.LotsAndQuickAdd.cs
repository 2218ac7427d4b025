/*
 * Stages the lots, quick-add, later-charge and stock-adjustment scenes for r8 keys and holds the
 * routing helpers for the r8b, r8c and r9b key groups. Each detail method switches on the key,
 * navigates the shell, often prepares sample data through StoreApi (saving settings, adding a
 * product, posting a charge, creating a count sheet), then fills a page or sets shell.Dialog. A
 * method returns true for every key it owns, even when sample data is missing and it stops early,
 * and false otherwise so the caller can try the next handler. Some scenes register _afterShot or
 * _afterShotAsync work that runs after the capture.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// Handles the r8 lot and quick-add keys; returns false for any other key.
    /// </summary>
    private static async Task<bool> LotsAndQuickAddDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "r8-settings-quick-add":
                {
                    var settings = await SettingsPageAsync(shell, "products");
                    if (settings is null)
                    {
                        return true;
                    }

                    // The form is filled from the saved quick-add settings and then switched to
                    // managers only on screen; nothing is saved here.
                    settings.FillQuickAdd(await api.QuickAddSettingsAsync());
                    settings.QuickAddManagers = true;
                    await ScrollToCardAsync("Adding items at the till", "Save", true);
                    return true;
                }

            // Both keys open the same quick-add dialog for the sample code after navigating to pos
            // and differ only in the offer, Add or AskManager. The form fields are set after
            // LoadAsync has finished.
            case "r8-quick-add-dialog" or "r8-quick-add-manager":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                QuickAddDialogViewModel quickDialog = new(
                    api,
                    shell,
                    QuickAddSampleCode,
                    key == "r8-quick-add-manager" ? QuickAddOffer.AskManager : QuickAddOffer.Add,
                    0m,
                    false,
                    true);
                await quickDialog.LoadAsync();
                quickDialog.Name = "Glucose biscuits family pack (demo)";
                quickDialog.UrduName = "گلوکوز بسکٹ";
                quickDialog.Price = "120";
                quickDialog.Category = "Biscuits";
                shell.Dialog = quickDialog;

                return true;

            case "r8-catalog-review" or "r8-product-review":
                {
                    // Runs for both keys, so quick add is saved as managers only and the sample
                    // product exists before either view opens.
                    var review = await QuickAddSampleAsync(api);
                    if (key == "r8-catalog-review")
                    {
                        // The catalog review shot needs only the page; the product review opens
                        // the editor on the sample instead.
                        await shell.NavigateAsync("catalog?review=true");
                        await SettleAsync(shell);
                        await Task.Delay(500);
                        return true;
                    }

                    await shell.NavigateAsync("catalog");
                    await SettleAsync(shell);
                    // The editor receives the full product detail and a flag that is true only
                    // when the store's fiscal mode is pral.
                    var detail = await api.ProductAsync(review.Id);
                    ProductEditorViewModel reviewEditor = new(
                        api,
                        detail,
                        shell.Store.Fiscal.Mode == "pral",
                        false,
                        false,
                        null);
                    await reviewEditor.LoadAsync();
                    shell.Dialog = reviewEditor;
                    return true;
                }

            case "r8-purchase-lots-line" or "r8-purchase-lots-dialog":
                {
                    await shell.NavigateAsync("purchasing");
                    await SettleAsync(shell);
                    if (shell.Page is not PurchaseViewModel receipt)
                    {
                        return true;
                    }

                    // The receipt is started over first, and each Lines[^1] below is taken as the
                    // row AddProductCommand has just appended.
                    receipt.StartOverCommand.Execute(null);
                    // Picks the first supplier whose name contains Dairy, ignoring case, or keeps
                    // the current one.
                    receipt.Supplier = receipt.Suppliers.FirstOrDefault(
                        s => s.Name.Contains("Dairy", StringComparison.OrdinalIgnoreCase))
                        ?? receipt.Supplier;
                    receipt.InvoiceNo = "DD-7731 (demo)";

                    (string Query, string Qty, string Cost)[] pick =
                    [
                        ("Packed milk", "2", "3050"),
                        ("yoghurt", "1", "2100"),
                    ];

                    foreach ((string queryText, string qty, string cost) in pick)
                    {
                        // Only the first of five hits that tracks expiry is used; a query without
                        // one adds no line.
                        ProductSummaryDto? hit = (await api.ProductsAsync(queryText, 1, 5))
                            .Items.FirstOrDefault(p => p.TrackExpiry);
                        if (hit is null)
                        {
                            continue;
                        }

                        await receipt.AddProductCommand.ExecuteAsync(hit);
                        receipt.Lines[^1].Qty = qty;
                        receipt.Lines[^1].UnitCost = cost;
                        receipt.Lines[^1].TracksExpiry = true;
                    }

                    // No expiry-tracked product was found, so there is no line to split.
                    if (receipt.Lines.Count == 0)
                    {
                        return true;
                    }

                    var today = shell.Session.Store.BusinessDate;
                    PurchaseLineRow first = receipt.Lines[0];
                    // The first lot takes a third of the base pieces rounded down and the second
                    // the rest, so the total stays exact: 24 pieces split 8 and 16, 10 pieces
                    // split 3 and 7. The lots expire four and nine days after the business date.
                    var firstPieces = decimal.Floor(first.BasePieces / 3m);
                    IReadOnlyList<LotInput> split =
                    [
                        new LotInput(today.AddDays(4), "PM-0926", firstPieces),
                        new LotInput(today.AddDays(9), "PM-1001", first.BasePieces - firstPieces),
                    ];

                    // The dialog key shows the split in the lot dialog; the other writes it
                    // straight onto the first line. Both register RestorePurchaseLotDialog to run
                    // after the shot.
                    if (key == "r8-purchase-lots-dialog")
                    {
                        shell.Dialog = new LotSplitDialogViewModel(
                            first.DisplayTitle,
                            first.BasePieces,
                            first.Product.BaseUnitCode,
                            split,
                            today,
                            true,
                            true,
                            null);
                        _afterShot = RestorePurchaseLotDialog;
                    }
                    else
                    {
                        first.Lots = split;
                        // The line's own expiry matches the earlier lot, written as dd-MM-yyyy
                        // with the invariant culture.
                        first.ExpiryDate = today.AddDays(4)
                            .ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        // The second line, when present, gets a single expiry twelve days out and
                        // a batch number instead of lots.
                        if (receipt.Lines.Count > 1)
                        {
                            receipt.Lines[1].ExpiryDate = today.AddDays(12)
                                .ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            receipt.Lines[1].BatchNo = "YG-4410";
                        }

                        _afterShot = RestorePurchaseLotDialog;
                    }

                    return true;
                }

            case "r8-product-lots":
                {
                    // Among every expiry-tracked product found by these searches, keeps the stock
                    // with the most lots. The comparison is strict, so ties keep the earlier
                    // product and a product with no lots never replaces null; if none has lots the
                    // key ends without a page.
                    ProductStockDto? best = null;
                    string[] stockSearches = ["milk", "yogurt", "bread", "biscuit", "juice", "yoghurt"];
                    foreach (var searchText in stockSearches)
                    {
                        var page = await api.ProductsAsync(searchText, 1, 10);
                        foreach (ProductSummaryDto candidate in page.Items.Where(p => p.TrackExpiry))
                        {
                            var stock = await api.ProductStockAsync(candidate.Id);
                            if ((stock.Lots?.Count ?? 0) > (best?.Lots?.Count ?? 0))
                            {
                                best = stock;
                            }
                        }
                    }

                    if (best is null)
                    {
                        return true;
                    }

                    await shell.OpenAsync(ProductPageViewModel.For(shell, best.ProductId, "catalog"));
                    await SettleAsync(shell);
                    await Task.Delay(600);
                    await ScrollToCardAsync("Stock by place", null, false);
                }

                return true;

            case "r8-count-sheet-lots" or "r8-count-by-lot":
                {
                    // Reuses an open counting sheet with this name, or creates one, so reruns do
                    // not pile up sheets.
                    StockCountDto sheet = (await api.StockCountsAsync()).FirstOrDefault(
                        c => c.Name == CountByLotSheet && c.Status == "counting")
                        ?? await api.CreateStockCountAsync(new CreateStockCountRequest(
                            CountByLotSheet,
                            "milk",
                            null,
                            null));

                    await shell.OpenAsync(StockCountPageViewModel.For(shell, sheet.Id));
                    await SettleAsync(shell);
                    await Task.Delay(400);

                    if (shell.Page is not StockCountPageViewModel countPage)
                    {
                        return true;
                    }

                    // Chooses the lot-countable row with the most lots; the key stops when there
                    // is none or it has no lots.
                    CountRow? produce = countPage.Rows
                        .Where(r => r.CanCountByLot)
                        .OrderByDescending(r => r.Line.Lots?.Count ?? 0)
                        .FirstOrDefault();
                    IReadOnlyList<StockCountLotDto>? lots = produce?.Line.Lots;
                    if (produce is null || lots is not { Count: > 0 })
                    {
                        return true;
                    }

                    // The first lot is counted two pieces short of its book.
                    List<LotCountInput> lotCounts = lots
                        .Select((l, i) => new LotCountInput(
                            l.ExpiryDate,
                            l.BatchNo,
                            i == 0 ? Math.Max(0m, l.BookNow - 2m) : l.BookNow))
                        .ToList();

                    if (key == "r8-count-by-lot")
                    {
                        LotCountDialogViewModel dialog = new(produce, true);
                        // The loop stops at the shorter of the dialog's rows and the counts; each
                        // count is formatted with up to three decimals, so 8 shows as 8 and 2.5 as
                        // 2.5.
                        for (var i = 0; i < dialog.Rows.Count && i < lotCounts.Count; i++)
                        {
                            dialog.Rows[i].Counted = lotCounts[i].Counted
                                .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        }

                        shell.Dialog = dialog;
                    }
                    else
                    {
                        // The sheet variant writes the same counts straight onto the row, with no
                        // dialog.
                        produce.SetLotCounts(lotCounts, null);
                    }

                    return true;
                }

            case "r8-reports-expiry":
                await shell.NavigateAsync("reports?tab=expiry");
                await SettleAsync(shell);
                if (shell.Page is ReportsViewModel expiryReport)
                {
                    // Sets the expiry window to 90 days, then waits for the report to load.
                    expiryReport.SetExpiryDaysCommand.Execute("90");
                    await Task.Delay(700);
                }

                return true;

            case "r8-later-charge-dialog" or "r8-later-charge-posted":
                {
                    await shell.NavigateAsync("purchases");
                    await SettleAsync(shell);
                    // Stops when the page is not the purchases list or no posted bill of two or
                    // more lines is found.
                    if (shell.Page is not PurchasesViewModel purchases ||
                        await LaterChargeSampleAsync(api, purchases) is not { } charged)
                    {
                        return true;
                    }

                    if (key == "r8-later-charge-posted")
                    {
                        // A freight charge is posted only when the bill has none, so reruns do not
                        // add a second charge; each post uses a new Guid.
                        if (charged.LaterCharges is not { Count: > 0 })
                        {
                            await api.PostLaterChargeAsync(charged.Id, new PostLaterChargeRequest(
                                Guid.NewGuid(),
                                [new PurchaseChargeInput("freight", 1200m, true, "Truck from the market (demo)", null, null)],
                                "value",
                                null,
                                "GT-8812 (demo)",
                                null));
                        }

                        await purchases.OpenAsync(charged.Id);
                        await Task.Delay(600);
                        await ScrollToCardAsync("Later charges", null, false);
                    }
                    else
                    {
                        await purchases.OpenAsync(charged.Id);
                        await Task.Delay(400);
                        // Uses the bill the page loaded when there is one, else the sampled bill.
                        // The first charge row is filled and PreviewAsync runs before the dialog
                        // is shown.
                        LaterChargeDialogViewModel dialog = new(
                            api,
                            purchases.Bill ?? charged,
                            "value",
                            shell.Session.Counter?.Id);
                        dialog.Charges[0].Amount = "1200";
                        dialog.Charges[0].Description = "Truck from the market (demo)";
                        dialog.Reference = "GT-8812 (demo)";
                        await dialog.PreviewAsync();
                        shell.Dialog = dialog;
                    }

                    return true;
                }

            case "r8-adjustment-expiry":
                await shell.NavigateAsync("stock-adjustments");
                await SettleAsync(shell);
                // An opening-stock adjustment with three lines; a query with no hit is skipped.
                StockAdjustmentDialogViewModel adjustment = new(api, AdjustmentKindDto.Opening);

                (string Query, string Qty, string Cost, int ExpiryDays, string Batch)[] count =
                [
                    ("Packed milk", "24", "150", 6, "PM-0930"),
                    ("yoghurt", "12", "95", 10, ""),
                    ("Sugar", "50", "140", 0, ""),
                ];
                foreach ((string queryText, string qty, string cost, var expiryDays, var batch) in count)
                {
                    ProductSummaryDto? hit = (await api.ProductsAsync(queryText, 1, 5)).Items.FirstOrDefault();
                    if (hit is null)
                    {
                        continue;
                    }

                    adjustment.AddProductCommand.Execute(hit);
                    AdjustmentLineRow added = adjustment.Lines[^1];
                    added.Qty = qty;
                    added.UnitCost = cost;
                    // Expiry and batch are set only on lines that track expiry and have a positive
                    // day count, so Sugar with 0 days keeps none and yoghurt gets an expiry with
                    // an empty batch.
                    if (added.TracksExpiry && expiryDays > 0)
                    {
                        added.ExpiryDate = shell.Session.Store.BusinessDate.AddDays(expiryDays)
                            .ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        added.BatchNo = batch;
                    }
                }

                adjustment.Reason = "Stock on the shelf when PriveLio started (demo)";
                shell.Dialog = adjustment;
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Switches quick add to managers only and returns the sample product, adding it only when
    /// its barcode is not on file yet.
    /// </summary>
    static async Task<ProductDetailDto> QuickAddSampleAsync(StoreApi api)
    {
        // Saves managers mode with the current version only when another mode is in force.
        var settings = await api.QuickAddSettingsAsync();
        if (settings.Mode != "managers")
        {
            await api.SaveQuickAddSettingsAsync(new SaveQuickAddSettingsRequest(
                "managers", settings.Version));
        }

        ScanMatchDto? existing = (await api.ScanAsync(QuickAddSampleCode)).Matches.FirstOrDefault();
        if (existing is not null)
        {
            // A rerun of the snapshot: reuse the seeded row rather than repeating its barcode.
            return await api.ProductAsync(existing.ProductId);
        }

        // The new item is added with a fresh Guid, the sample code, both names, a price of 120 and
        // the piece unit.
        return await api.QuickAddItemAsync(new QuickAddItemRequest(
            Guid.NewGuid(),
            QuickAddSampleCode,
            "Glucose biscuits family pack (demo)",
            "گلوکوز بسکٹ",
            120m,
            "piece",
            "Biscuits",
            null,
            null,
            null));
    }

    /// <summary>
    /// A posted bill of at least two lines among the first 30, preferring one that already
    /// carries a later charge.
    /// </summary>
    static async Task<PurchaseDto?> LaterChargeSampleAsync(
        StoreApi api,
        PurchasesViewModel purchases)
    {
        // Fetches each of the first 30 bills in full; bills not posted or with fewer than two
        // lines are skipped. The first bill with later charges returns at once; otherwise the
        // first qualifying bill is kept, and null means none qualified.
        PurchaseDto? posted = null;
        foreach (PurchaseSummaryDto summary in purchases.Bills.Take(30))
        {
            var bill = await api.PurchaseAsync(summary.Id);
            if (bill.Status != "posted" || bill.Lines.Count < 2)
            {
                continue;
            }

            if (bill.LaterCharges is { Count: > 0 })
            {
                return bill;
            }

            posted ??= bill;
        }

        return posted;
    }

    // r8b- keys — printed documents, reports, shifts and stock.

    static bool IsDocumentsAndReportsKey(string key) => key.StartsWith("r8b-", StringComparison.Ordinal);

    /// <summary>
    /// Returns false for a key it does not own.
    /// </summary>
    static async Task<bool> DocumentsAndReportsDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Owned keys break out of the switch to return true, including when the settings page
        // fails to open.
        switch (key)
        {
            case "r8b-documents-urdu" or "r8b-settings-documents":
                // Only the Urdu key saves Urdu as the document language, and only when it is not
                // already; the settings key sets Urdu on the form alone.
                if (key == "r8b-documents-urdu")
                {
                    var documents = await api.DocumentSettingsAsync();
                    if (documents is not null && documents.Language != "ur")
                    {
                        await api.SaveDocumentSettingsAsync(new SaveDocumentSettingsRequest(
                            "ur",
                            documents.DateFormat,
                            documents.NumberGrouping,
                            documents.Version));
                    }
                }

                var settings = await SettingsPageAsync(shell, "business");
                if (settings is null)
                {
                    break;
                }

                await Task.Delay(300);
                // The settings are read again after any save so the form shows the stored values;
                // then the form's language is set to Urdu, and First throws if that choice is
                // missing.
                settings.FillDocuments(await api.DocumentSettingsAsync());
                settings.DocumentLanguage = settings.DocumentLanguageChoices.First(
                    c => c.Value == "ur");
                await ScrollToCardAsync("Printed documents", "Save printed documents", true);
                break;

            case "r8b-reports-daily" or "r8b-reports-brands":
                await shell.NavigateAsync(
                    key == "r8b-reports-brands" ? "reports?tab=brands" : "reports");
                await SettleAsync(shell);
                await Task.Delay(500);
                break;

            case "r8b-shift-z":
                await shell.NavigateAsync("shifts");
                await SettleAsync(shell);
                // Opens a detail from the shifts page, then waits for the shell again.
                await OpenDetailAsync(shell.Page);
                await SettleAsync(shell);
                break;

            case "r8b-stock":
                await shell.NavigateAsync("stock");
                await SettleAsync(shell);
                break;

            default:
                return false;
        }

        return true;
    }

    // r8c- keys — expired password.

    static bool IsStaffAndCloudCopyKey(string key) =>
        key.StartsWith("r8c-", StringComparison.Ordinal) && key != "r8c-sign-in-reset";

    /// <summary>
    /// The sign-in-reset shot shows signed-out UI, so it sets the login form by hand and the
    /// snapshot can render without a session.
    /// </summary>
    static bool PasswordResetBeforeSignIn(MainViewModel main, string key)
    {
        // Does nothing unless the key is the reset key and the main screen is the login form.
        if (key != "r8c-sign-in-reset" || main.Screen is not LoginViewModel login)
        {
            return false;
        }

        login.Username = "demo.cashier";
        login.ExpiredMessage =
            "Your password was reset. Choose a new password of your own to sign in.";
        login.ExpiredMode = true;
        return true;
    }

    // r9b- keys — cloud connection and sync-health surface.

    /// <summary>The r9b keys, except the sign-in-first shot.</summary>
    static bool IsItemsAndSyncKey(string key) =>
        key.StartsWith("r9b-", StringComparison.Ordinal) && key != "r9b-sign-in-first";

    /// <summary>
    /// Marks the store's cloud connection as healthy with an empty queue, and refreshes the
    /// shell's live status once the shot is taken.
    /// </summary>
    static void SampleConnected(ShellViewModel shell)
    {
        // A record copy of the store's cloud status: connected, synced a minute ago, nothing
        // pending or dead-lettered, keeping any existing cloud URL.
        CloudStatusDto connected = shell.Store.Cloud with
        {
            State = "connected",
            LastSyncUtc = DateTime.UtcNow.AddMinutes(-1),
            PendingEvents = 0,
            DeadLetters = 0,
            CloudUrl = shell.Store.Cloud.CloudUrl ?? "https://cloud.privelio.example/",
            Detail = null,
        };
        // Both the shell and its session get the same store record so their views agree until the
        // refresh after the shot.
        shell.Store = shell.Store with { Cloud = connected };
        shell.Session.Store = shell.Store;
        _afterShotAsync = shell.RefreshStatusAsync;
    }

    static async Task<bool> ItemsAndSyncDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        var handled = await ItemsAndSyncShowAsync(shell, api, key);
        // The connected sample is applied only to keys this handler took, and not to the
        // sync-hours and sync-paused-until shots.
        if (handled && key is not ("r9b-sync-hours" or "r9b-sync-paused-until"))
        {
            SampleConnected(shell);
        }

        return handled;
    }
}
