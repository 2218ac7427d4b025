/*
 * Builds sample screens, each chosen by a string key, for the stock-lot (r12-), restore-finish
 * (r12b-), PC-role and owner-cash (r13b-) families. Most cases move the shell to a page, wait in
 * SettleAsync, and build a view model filled with sample data, some of it from live StoreApi
 * calls. They then hand it to shell.Dialog or open it as the page. Where a save or post command
 * opens a follow-up dialog, the case stores a cancel action in the shared _afterShot for later.
 * Each key test is an ordinal string comparison.
 */
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

static partial class Snapshot
{
    /// <summary>
    /// Show an r12- screen, or report that the key is not one of them.
    /// </summary>
    static async Task<bool> StockLotsShowAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Every listed key returns true, even when it stops early for lack of data; only an
        // unknown key reaches default and returns false.
        switch (key)
        {
            // Both keys share this setup: "stock" shows 24 on hand, while "refused" uses 0 on hand
            // and also runs Save once, so the dialog shows what that save reports.
            case "r12-quick-add-stock":
            case "r12-quick-add-refused":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                {
                    var dialog = new QuickAddDialogViewModel(api, shell, "8964000009994",
                        QuickAddOffer.Add, 0m, false, canPostStock: true);
                    // The sample values below are written only after LoadAsync has finished.
                    await dialog.LoadAsync();
                    dialog.Name = "Chocolate sandwich biscuits (demo)";
                    dialog.Price = "60";
                    dialog.Category = "Biscuits & snacks";
                    dialog.OnHand = key == "r12-quick-add-stock" ? "24" : "0";
                    dialog.UnitCost = "46.50";
                    // Save runs before the dialog is put on the shell, so the shown dialog already
                    // carries the save's result.
                    if (key == "r12-quick-add-refused")
                    {
                        await dialog.SaveCommand.ExecuteAsync(null);
                    }
                    shell.Dialog = dialog;
                }
                // The short pause lets the dialog appear before ScrollToTextAsync looks for the
                // price label.
                await Task.Delay(300);
                await ScrollToTextAsync("Price of 1 piece");
                return true;

            case "r12-receive-lines":
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                // Five hand-built lines cover several match states: "new" (A, B, E), "choose" with
                // two candidate items (C) and "barcode" with an already mapped item (D); B and C
                // carry a MatchNote.
                var r12LineA = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000210",
                    "Basmati rice 5 kg (demo)", null, "PCS", 10, 20000m, null,
                    false, null, false, "new", null);
                var r12LineB = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000019",
                    "Cooking oil 1 L pouch (demo)", null, "PCS", 6, 3000m, null,
                    false, null, false, "new", null, null, MatchNote: "Dishwash bar (demo) here carries " +
                        "the same code 2000000000017, but it is a code each branch numbers on its own, " +
                        "so it is not taken to be the same item. Map it if it is.");
                var r12LineC = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000300",
                    "Bath soap 100 g (demo)", null, "PCS", 12, 1140m, null,
                    false, null, false, "choose", null, null, MatchNote: "2 items here carry its barcode " +
                        "8964000000021: map it to one of them, or add it as a new item.");
                var r12LineD = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000040",
                    "Black tea 190 g (demo)", null, "PCS", 8, 3040m, null,
                    true, null, false, "barcode", Guid.NewGuid(), "Black tea 190 g (demo) · IT-TWN-000044",
                    "By its barcode 8964000000014.");
                var r12LineE = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000233",
                    "Biscuits cream family (demo)", null, "PCS", 24, 2160m, null,
                    false, null, false, "new", null);
                // The 29340 total equals the line amounts: 20000 + 3000 + 1140 + 3040 + 2160 =
                // 29340. The transfer is "awaiting" and was created two hours before now.
                var r12Transfer = new IncomingTransferDto(Guid.NewGuid(), "MAIN-BT000007",
                    "Main branch (MAIN)", "awaiting", DateTime.UtcNow.AddHours(-2),
                    "Stock for the weekend (demo)", 29340m, null, null, null,
                    new[] { r12LineA, r12LineB, r12LineC, r12LineD, r12LineE });
                // ShowDialog points at the shell, so prompts the view raises open through the
                // shell.
                var view = new BranchTransfersDialogViewModel(api)
                {
                    ShowDialog = shell.ShowDialogAsync,
                };
                view.Arriving.Add(r12Transfer);
                view.Selected = r12Transfer;
                // Lines is read after Selected is set, and its last entry is mapped to the first
                // cream-biscuit product that is not sold loose; with no such product the line
                // stays unmapped.
                var r12Match = (await api.ProductsAsync("cream biscuits", 1, pageSize: 5)).Items
                    .FirstOrDefault(p => !p.SoldLoose);
                if (r12Match != null)
                {
                    view.Lines[^1].MapTo = r12Match;
                }
                shell.Dialog = view;
                return true;

            case "r12-map-item":
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                // Same rice line as line A. The Search text and the FindAsync term are both
                // "rice", so the search box agrees with the listed matches.
                var mapLine = new IncomingLineDto(Guid.NewGuid(), Guid.NewGuid(), "IT-MAIN-000210",
                    "Basmati rice 5 kg (demo)", null, "PCS", 10, 20000m, null,
                    false, null, false, "new", null);
                var map = new MapItemDialogViewModel(api, mapLine)
                {
                    Search = "rice",
                };
                await map.FindAsync("rice");
                // A sold-loose match is preferred, then the first match; with no matches Selected
                // stays null.
                map.Selected = map.Matches.FirstOrDefault(p => p.SoldLoose)
                    ?? map.Matches.FirstOrDefault();
                shell.Dialog = map;
                return true;

            case "r12-count-post-lots":
            case "r12-count-counted-at":
                // An open ("counting") sheet with the DairyCountSheet name is reused; only when
                // none exists is a new "dairy" sheet created with no items, so repeated runs do
                // not add sheets.
                var sheet = (await api.StockCountsAsync()).FirstOrDefault(c =>
                    c.Name == DairyCountSheet && c.Status == "counting")
                    ?? await api.CreateStockCountAsync(new CreateStockCountRequest(DairyCountSheet, "dairy", []));
                if (key == "r12-count-post-lots")
                {
                    // Only the post-lots key records lot counts, and the sheet returned by the API
                    // replaces the local one.
                    sheet = await CountLotsForPictureAsync(api, sheet);
                }
                await shell.OpenAsync(StockCountPageViewModel.For(shell, sheet.Id));
                await SettleAsync(shell);
                await Task.Delay(400);
                // If the opened page is not a stock-count page, the key still counts as handled
                // and nothing more is filled.
                if (shell.Page is not StockCountPageViewModel page)
                {
                    return true;
                }
                if (key == "r12-count-counted-at")
                {
                    // span is the time from sheet creation to now; the page stamp passes share 0.4
                    // of it to Stamp and the second row passes 0.7.
                    var started = sheet.CreatedAtUtc;
                    var span = DateTime.UtcNow - started;
                    string Counted(double share) => Stamp(share, started, span);
                    page.CountedAt = Counted(0.4);
                    // Up to three uncounted rows get counts below book by their index n (0, 1, 2),
                    // floored at zero: BookNow 5 at n = 2 gives "3", BookNow 1 at n = 2 gives "0".
                    // The invariant "0.###" format writes at most three decimals with a dot, so
                    // 2.5 becomes "2.5".
                    foreach (var (row, n) in page.Rows.Where(r => !r.Line.Counted.HasValue).Take(3)
                        .Select((r, i) => (r, i)))
                    {
                        row.Counted = Math.Max(0, row.Line.BookNow - n)
                            .ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture);
                        if (n == 1)
                        {
                            row.CountedAt = Counted(0.7);
                        }
                    }
                    return true;
                }
                // PostCommand is not awaited, so the confirm dialog it opens can be read after 600
                // ms; _afterShot cancels it later, and does nothing if no confirm dialog was
                // shown.
                page.Reason = "Paper count by Sana (demo)";
                page.PostCommand.ExecuteAsync(null);
                await Task.Delay(600);
                var confirm = shell.Dialog as ConfirmDialogViewModel;
                _afterShot = () => confirm?.Cancel();
                return true;

            case "r12-editor-expiry-off":
            case "r12-editor-remove-code":
                await shell.NavigateAsync("catalog");
                await SettleAsync(shell);
                // remove-code looks for a "biscuit" product with at least one unit barcode;
                // expiry-off looks for a "milk" product that tracks expiry. With no hit, nothing
                // opens.
                var search = key == "r12-editor-remove-code" ? "biscuit" : "milk";
                var found = (await api.ProductsAsync(search, 1, pageSize: 10)).Items
                    .FirstOrDefault(p => key == "r12-editor-remove-code"
                        ? p.Units.Any(u => u.Barcodes.Count > 0)
                        : p.TrackExpiry);
                if (found == null)
                {
                    return true;
                }
                // The editor gets the full product fetched by id, not the list item from the
                // search.
                var editor = new ProductEditorViewModel(api, await api.ProductAsync(found.Id),
                    false, false, false, null)
                {
                    ShowDialog = shell.ShowDialogAsync,
                };
                await editor.LoadAsync();
                if (key == "r12-editor-remove-code")
                {
                    // The first barcode is dropped from the first unit whose barcode text is not
                    // empty: "111, 222 333" splits on commas and spaces and becomes "222, 333".
                    var unit = editor.Units.First(u => u.Barcodes.Length > 0);
                    unit.Barcodes = string.Join(", ", unit.Barcodes
                        .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1));
                }
                else
                {
                    editor.TrackExpiry = false;
                }
                // Save is not awaited; after 800 ms whatever dialog the shell holds is captured
                // and cancelled after the picture.
                editor.SaveCommand.ExecuteAsync(null);
                await Task.Delay(800);
                var shown = shell.Dialog;
                _afterShot = () => shown?.Cancel();
                return true;

            case "r12-adjust-batch":
                await shell.NavigateAsync("stock-adjustments");
                await SettleAsync(shell);
                // A decrease adjustment gets at most one expiry-tracked product for "milk" and one
                // for "yoghurt", each added only if the search finds one.
                var adjustment = new StockAdjustmentDialogViewModel(api, AdjustmentKindDto.Decrease)
                {
                    Reason = "Crate dropped in the store room (demo)",
                };
                foreach (var name in new[] { "milk", "yoghurt" })
                {
                    var product = (await api.ProductsAsync(name, 1, pageSize: 5)).Items
                        .FirstOrDefault(p => p.TrackExpiry);
                    if (product != null)
                    {
                        await adjustment.AddProductCommand.ExecuteAsync(product);
                    }
                }
                await Task.Delay(300);
                var first = adjustment.Lines.FirstOrDefault();
                // Quantity and lot are set only when the first line offers three or more lot
                // choices, and the last choice is picked.
                if (first != null && first.LotChoices is { Count: > 2 })
                {
                    first.Qty = "6";
                    first.Lot = first.LotChoices[^1];
                }
                shell.Dialog = adjustment;
                return true;

            case "r12-return-batch":
                await shell.NavigateAsync("supplier-returns");
                await SettleAsync(shell);
                var returns = new SupplierReturnDialogViewModel(api, true)
                {
                    Reason = "Wrong batch delivered (demo)",
                    Reference = "Van 14",
                };
                // The return dialog is loaded before any product is added, and only one
                // expiry-tracked milk product is used.
                await returns.LoadAsync();
                var returnable = (await api.ProductsAsync("milk", 1, pageSize: 5)).Items
                    .FirstOrDefault(p => p.TrackExpiry);
                if (returnable != null)
                {
                    await returns.AddProductCommand.ExecuteAsync(returnable);
                    await Task.Delay(300);
                    var line = returns.Lines.FirstOrDefault();
                    if (line != null && line.LotChoices is { Count: > 2 })
                    {
                        line.Qty = "12";
                        line.Lot = line.LotChoices[^1];
                    }
                }
                shell.Dialog = returns;
                return true;

            default:
                return false;
        }
    }

    // Records lots for up to two expiry-tracked lines of the sheet through the API,
    // so the screen shows recorded lots to review.
    static async Task<StockCountDto> CountLotsForPictureAsync(StoreApi api, StockCountDto sheet)
    {
        // The sheet is fetched again for its current items and Version, and up to two
        // expiry-tracked lines with at least two lots are picked.
        sheet = await api.StockCountAsync(sheet.Id);
        var toTrack = sheet.Items
            .Where(i => i.TracksExpiry && i.Lots is { Count: >= 2 })
            .Take(2)
            .ToList();
        // With no such line the reloaded sheet is returned and nothing is recorded.
        if (toTrack.Count == 0)
        {
            return sheet;
        }
        // Each picked line is counted as its first lot with stock, at book quantity. The first
        // line lists every lot with stock as shown, and the second lists only the counted lot; for
        // lots A(5), B(0), C(3) the first line counts A = 5 and shows A and C.
        var entries = toTrack.Select((line, i) =>
        {
            var first = line.Lots.First(l => l.BookNow > 0);
            var counted = new LotCountInput(first.ExpiryDate, first.BatchNo, first.BookNow);
            List<LotKeyInput> identify = i == 0
                ? line.Lots.Where(l => l.BookNow > 0).Select(l => new LotKeyInput(l.ExpiryDate, l.BatchNo)).ToList()
                : [new LotKeyInput(first.ExpiryDate, first.BatchNo)];
            return new StockCountEntry(line.ProductId, first.BookNow, [counted], ShownLots: identify);
        }).ToList();
        // The request carries the Version read above, and the sheet the API returns becomes the
        // result.
        return await api.RecordStockCountAsync(sheet.Id,
            new RecordStockCountRequest(entries, sheet.Version));
    }

    static bool IsRestoreFinishKey(string key) => key.StartsWith("r12b-", StringComparison.Ordinal);

    /// <summary>Show an r12b- screen.</summary>
    static async Task<bool> RestoreFinishDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // The restore notice's second flag is false only for "r12b-finish-unpaired". Session.Store
        // receives the same updated store so both agree, and "r12b-banner" stops once the notice
        // is set.
        await shell.NavigateAsync("dashboard");
        await SettleAsync(shell);
        SampleConnected(shell);
        shell.Store = shell.Store with
        {
            Restore = new RestoreNoticeDto(true, key != "r12b-finish-unpaired", null),
        };
        shell.Session.Store = shell.Store;
        if (key == "r12b-banner")
        {
            return true;
        }
        var store = shell.Store;
        // Any r12b- key other than pair and unpaired, such as recovered or mark, gets the sample
        // built with true, true, "partly".
        var sample = key switch
        {
            "r12b-finish-pair" => new SampleRestoreFinish(store, false, true, null),
            "r12b-finish-unpaired" => new SampleRestoreFinish(store, false, false, null),
            _ => new SampleRestoreFinish(store, true, true, "partly"),
        };
        var dialog = new RestoreFinishViewModel(sample);
        await dialog.LoadAsync();
        switch (key)
        {
            case "r12b-finish-pair":
                dialog.PairingCode = "7KQ2M-9XWDP";
                break;
            case "r12b-finish-recovered":
            {
                // The recovered case types a last bill and the next one on the first counter, one
                // number apart: S000231 then S000232.
                var counter = store.Counters[0];
                dialog.Rows[0].TypedBill = $"{store.BranchCode}-{counter.Code}-S000231";
                dialog.Rows[0].NextBill = $"{store.BranchCode}-{counter.Code}-S000232";
                break;
            }
            case "r12b-finish-mark":
                dialog.UseMark = true;
                break;
            case "r12b-finish-unpaired":
            {
                // The unpaired case types S000210, sets a 422 refusal whose field error for
                // counters[0].lastBill names S000214 as the last bill, then runs Finish so the
                // dialog shows that error.
                var counter = store.Counters[0];
                dialog.Rows[0].TypedBill = $"{store.BranchCode}-{counter.Code}-S000210";
                sample.Refusal = new ApiException(422, new ApiError(
                    "validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?>
                    {
                        ["counters[0].lastBill"] = $"{store.BranchCode}-{counter.Code}-S000210 is before the last bill this store already has on {counter.Name} " + $"({store.BranchCode}-{counter.Code}-S000214). Type the number on the very last bill printed there.",
                    }, string.Empty));
                await dialog.FinishCommand.ExecuteAsync(null);
                break;
            }
        }
        shell.Dialog = dialog;
        await Task.Delay(400);
        // Only the recovered case scrolls, to its bill-number section.
        if (key == "r12b-finish-recovered")
        {
            await ScrollToTextAsync("2. Bill numbers");
        }
        return true;
    }

    /// <summary>
    /// A null key returns false before the lookup in PcRoleKeys.
    /// </summary>
    static bool IsPcRoleKey(string key) => key is not null
        && PcRoleKeys.Contains(key);

    static async Task<object?> PcRoleScreenAsync(IServiceProvider services, MainViewModel main, string key)
    {
        // Every till-connect key opens a join screen, and only "till-connect-filled" fills in the
        // sample address and code.
        if (key.StartsWith("till-connect", StringComparison.Ordinal))
        {
            var connect = new JoinStoreViewModel(main,
                services.GetRequiredService<StoreApi>(),
                services.GetRequiredService<TerminalSettings>())
            {
                Notice = "This PC is set up as an extra till. Connect it to the store PC with the " +
                    "address and code the owner gets there.",
                CanChangeRole = true,
            };
            if (key == "till-connect-filled")
            {
                connect.Address = SampleLanAddress;
                connect.Code = SampleTillCode;
            }
            return connect;
        }
        // Refused and blocked get a fixed setup result, blocked built from exit code 13 with its
        // message; every other key gets null.
        var answer = key switch
        {
            "pc-role-refused" => PcSetup.WindowsRefused,
            "pc-role-blocked" => PcSetup.FromExitCode(13,
                "Port 47520 on this PC is already used by node.exe, " +
                "C:\\tools\\node.exe (sample). PriveLio's store server needs it, so this PC " +
                "cannot be the store PC yet. Close or remove that program, then " +
                "try again. If it must stay on this PC, call PriveLio support first. Nothing was changed."),
            _ => (PcSetupResult?)null,
        };
        // Both arguments are ignored. A null answer yields a task that never completes, so
        // "pc-role-busy", whose Continue is not awaited, stays mid-setup, while refused and
        // blocked complete at once and their Continue is awaited.
        Func<string, bool, Task<PcSetupResult>> fixedAnswer = (_, _) => answer is null
            ? new TaskCompletionSource<PcSetupResult>().Task
            : Task.FromResult(answer);
        static Task NoSetupResult() => Task.CompletedTask;
        // current is "till" only for "pc-role-from-till", and holdsStoreData is true only for
        // "pc-role-till-data".
        var screen = new PcRoleViewModel(fixedAnswer, NoSetupResult, current: key == "pc-role-from-till" ? "till" : "pending", holdsStoreData: key == "pc-role-till-data");
        switch (key)
        {
            case "pc-role-store":
                screen.ChooseCommand.Execute("store");
                break;
            case "pc-role-busy":
                screen.ChooseCommand.Execute("store");
                screen.ContinueCommand.ExecuteAsync(null);
                break;
            case "pc-role-refused":
            case "pc-role-blocked":
                screen.ChooseCommand.Execute("store");
                await screen.ContinueCommand.ExecuteAsync(null);
                break;
            case "pc-role-till-data":
                screen.ChooseCommand.Execute("till");
                break;
        }
        return screen;
    }

    static bool IsOwnerCashKey(string key) => key.StartsWith("r13b-", StringComparison.Ordinal);

    static async Task<bool> OwnerCashDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // SampleConnected runs only when OwnerCashShowAsync reports the key as handled.
        var ok = await OwnerCashShowAsync(shell, api, key);
        if (ok)
        {
            SampleConnected(shell);
        }
        return ok;
    }
}
