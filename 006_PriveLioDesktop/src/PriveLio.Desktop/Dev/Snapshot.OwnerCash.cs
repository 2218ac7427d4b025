using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// r13b- keys: owner cash at a till or into the bank, the owner entries on Expenses, the owner
    /// column of a closed shift, the owner-cash permission on a role, a correcting opening, a return
    /// with two receipts to choose between, a return void, and moving a bill to another supplier.
    /// </summary>
    private static async Task<bool> OwnerCashShowAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // The store is read once for every scene: its counters and its money accounts.
        var store = await api.StoreAsync();

        switch (key)
        {
            // Owner cash drawn from the first counter's till, or put in as capital through the bank.
            case "r13b-owner-cash":
            case "r13b-owner-cash-bank":
                await shell.NavigateAsync("expenses");
                await SettleAsync(shell);

                var ownerCash = new OwnerCashDialogViewModel(api, store.Counters[0].Id, store,
                    key == "r13b-owner-cash" ? "drawing" : "capital");
                if (key == "r13b-owner-cash")
                {
                    ownerCash.Amount = "2000";              // a drawing from the till
                    ownerCash.Notes = OwnerCashNote;
                }
                else
                {
                    // Capital goes through the bank account, never onto a till float.
                    ownerCash.ThroughAccount = true;
                    ownerCash.Amount = "25000";
                    ownerCash.Reference = "Deposit slip 7 (demo)";
                    ownerCash.Notes = "Capital for the Eid stock (demo)";
                }

                shell.Dialog = ownerCash;
                return true;

            // The Expenses page filtered to owner entries.
            case "r13b-expenses-owner":
                var existing = await api.CashMovementsAsync(null, null, "owner", null, null);
                if (existing.Count == 0)
                {
                    // A store with no owner entries gets two: a drawing from the first till, then
                    // capital into the main bank account with a reference.
                    var bank = store.MoneyAccounts?
                        .FirstOrDefault(a => a is not null && a.Kind == MoneyAccountKindDto.Bank && a.IsMain);

                    await api.PostOwnerCashAsync(new PostOwnerCashRequest(Guid.NewGuid(), "drawing",
                        2000m, store.Counters[0].Id, null, null, OwnerCashNote));
                    await api.PostOwnerCashAsync(new PostOwnerCashRequest(Guid.NewGuid(), "capital",
                        25000m, null, bank?.Id, "Deposit slip 7 (demo)",
                        "Capital for the Eid stock (demo)"));
                }

                await shell.NavigateAsync("expenses");
                await SettleAsync(shell);
                if (shell.Page is ExpensesViewModel expenses)
                {
                    expenses.Kind = expenses.Kinds.First(k => k.Value == "owner");
                    await Task.Delay(600);
                }
                return true;

            // The owner column of a closed shift. One of the counter's latest closed shifts is reused
            // when it already has owner cash; otherwise a shift is opened, given owner cash and closed.
            case "r13b-zreport-owner":
                var counter = store.Counters.Count > 1 ? store.Counters[1] : store.Counters[0];
                ShiftDto? shift = null;
                var closed = await api.ShiftsAsync(null, null, counter.Id, "closed", 1, 5);
                foreach (var candidate in closed.Items)
                {
                    var detail = await api.ShiftAsync(candidate.Id);
                    if (detail.Summary is { OwnerTook: > 0m })
                    {
                        shift = candidate;
                        break;
                    }
                }

                shift ??= await ShiftWithOwnerCashAsync(api, counter.Id);
                await shell.NavigateAsync("shifts");
                await SettleAsync(shell);

                if (shell.Page is ShiftsViewModel shifts && shift is not null)
                {
                    await shifts.OpenAsync(shift.Id);
                    await Task.Delay(500);
                    // The owner column and its total sit a few rows below the cashier's; scroll them
                    // in, or the shot only ever captures the same top edge of the report.
                    await ScrollToTextAsync("Owner took cash");
                }
                return true;

            // The role editor with the "Can answer owner cash" checkbox ticked.
            case "r13b-roles-owner-cash":
                await shell.NavigateAsync("roles");
                await SettleAsync(shell);

                if (shell.Page is RolesViewModel roles)
                {
                    var manager = roles.Roles.FirstOrDefault(r => r.Key == "manager");
                    if (manager is not null)
                    {
                        roles.Selected = manager;
                        roles.OwnerCashAllowed = true;
                    }
                }

                return true;

            // A correcting opening on a posted opening-stock entry (cooking oil, or tea when there is none).
            case "r13b-correct-opening":
                var item = (await api.ProductsAsync("cooking oil", 1, 5))
                               .Items.FirstOrDefault(p => p.Kind == ProductKindDto.Goods)
                           ?? (await api.ProductsAsync("tea", 1, 5)).Items.First(p => p.Kind == ProductKindDto.Goods);

                // The target is a posted opening entered a second time by mistake; when there is none,
                // the same shelf is posted as an opening twice, the second time by mistake.
                var openings = await api.AdjustmentsAsync(null, null, "opening", 50, "posted");
                var opening = openings.FirstOrDefault(a =>
                    a.Reason.StartsWith("Opening stock, the same shelf again", StringComparison.Ordinal));

                if (opening is null)
                {
                    var first = item.Units.First(u => u.IsBase);
                    await api.PostAdjustmentAsync(new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening,
                        new[] { new StockAdjustmentLineInput(item.Id, first.Id, 1, null) },
                        "Opening stock of the back shelf (demo)"));

                    opening = await api.PostAdjustmentAsync(new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening,
                        new[] { new StockAdjustmentLineInput(item.Id, first.Id, 1, null) },
                        "Opening stock, the same shelf again by mistake (demo)"));
                }

                await shell.NavigateAsync("stock-adjustments");
                await SettleAsync(shell);

                if (shell.Page is StockAdjustmentsViewModel adjustments)
                {
                    adjustments.Adjustment = opening;
                }

                var correction = new OpeningCorrectionDialogViewModel(api, opening.Id)
                {
                    Reason = "The back shelf was entered twice on the first day (demo)"
                };
                await correction.LoadAsync();
                await Task.Delay(500);

                // The first line is corrected by its whole remaining quantity.
                var row = correction.Lines.FirstOrDefault();
                if (row is not null)
                {
                    row.Qty = row.Line.Remaining.ToString("0.###", CultureInfo.InvariantCulture);
                }

                shell.Dialog = correction;
                return true;

            // A new supplier return whose line has two receipts to choose between: each supplier is
            // tried against a few common products until one has two receipts for its base unit.
            case "r13b-return-from-bill":
                await shell.NavigateAsync("supplier-returns");
                await SettleAsync(shell);

                var dialog = new SupplierReturnDialogViewModel(api, true, null, null)
                {
                    Reason = "Expiring soon: back to the bill they came on (demo)",
                    Reference = "Van 14"
                };
                await dialog.LoadAsync();

                foreach (var supplier in dialog.Suppliers)
                    foreach (var term in new[] { "tea", "biscuit", "soap", "oil", "rice" })
                    {
                        var searched = await api.ProductsAsync(term, 1, 6);
                        foreach (var product in searched.Items.Where(p => p.Kind == ProductKindDto.Goods))
                        {
                            var unit = product.Units.First(u => u.IsBase);
                            var candidate = await api.ReturnCandidateAsync(supplier.Id, product.Id, unit.Id, null);
                            if (candidate.Receipts is not { Count: >= 2 })
                                continue;

                            dialog.Supplier = supplier;
                            await Task.Delay(300);
                            await dialog.AddProductCommand.ExecuteAsync(product);
                            await Task.Delay(400);

                            // Two of the line's quantity, taken from the last receipt listed.
                            if (dialog.Lines.FirstOrDefault() is { } line)
                            {
                                line.Qty = "2";
                                line.FromReceipt = line.Receipts[^1];
                                await Task.Delay(600);
                            }

                            shell.Dialog = dialog;
                            return true;
                        }
                    }
                shell.Dialog = dialog;               // no such pair in this shop's demo: open the dialog empty
                return true;

            // The returns list with an open, uncredited return selected, where there is one.
            case "r13b-return-void":
                await shell.NavigateAsync("supplier-returns");
                await SettleAsync(shell);

                if (shell.Page is SupplierReturnsViewModel returns)
                {
                    returns.Selected = returns.Returns.FirstOrDefault(r => r is not null && r.Status == "open" && r.Credited == 0m)
                                       ?? returns.Selected;
                }
                return true;

            // The change-supplier dialog on the newest posted delivery with no purchase order, no held
            // payment and no later charges; when there is none the page stays as it is.
            case "r13b-change-supplier":
                await shell.NavigateAsync("purchases");
                await SettleAsync(shell);

                if (shell.Page is not PurchasesViewModel page)
                {
                    return true;
                }

                PurchaseDto? movable = null;
                var deliveries = await api.PurchasesAsync(30);
                foreach (var summary in deliveries.Items.Where(p => p.Status == "posted"))
                {
                    var detail = await api.PurchaseAsync(summary.Id);
                    if (detail is not null && detail.PurchaseOrderNumber is null
                        && detail.PaidWith != TenderDto.OnAccount
                        && detail.LaterCharges is not { Count: > 0 })
                    {
                        movable = detail;
                        break;
                    }
                }
                if (movable is null)
                {
                    return true;
                }

                await page.OpenAsync(movable.Id);
                await Task.Delay(300);
                if (page.Bill is { } bill)
                {
                    var changeSupplier = new ChangeSupplierDialogViewModel(api, bill)
                    {
                        Reason = "Entered under the wrong supplier (demo)"
                    };
                    await changeSupplier.LoadAsync();
                    shell.Dialog = changeSupplier;
                }
                return true;
        }

        return false;
    }

    /// <summary>
    /// A closed shift with owner cash in it: a drawing and cash put in above the float. The counter's
    /// current shift is used, or one is opened, and it is closed with the cash counted.
    /// </summary>
    private static async Task<ShiftDto> ShiftWithOwnerCashAsync(StoreApi api, Guid counterId)
    {
        var shift = await api.CurrentShiftAsync(counterId) ??
                    await api.OpenShiftAsync(new OpenShiftRequest(counterId, 5000m));
        var summary = await api.ShiftAsync(shift.Id);
        var current = summary;

        await api.PostOwnerCashAsync(new PostOwnerCashRequest(Guid.NewGuid(), "drawing",
            1500m, counterId, null, null, "School fees (demo)"));
        await api.PostOwnerCashAsync(new PostOwnerCashRequest(Guid.NewGuid(), "capital",
            3000m, counterId, null, null, "Change for the weekend (demo)"));

        // Counted at the close: the float less the owner's drawing plus the owner's cash in.
        return await api.CloseShiftAsync(current.Id,
            new CloseShiftRequest(current.OpeningFloat - 1500m + 3000m, null,
                "Counted at the close (demo)"));
    }
    private static bool IsBuyingAndBusinessKey(string key) => key is
        "settings-products" or "settings-products-new" or "settings-business-day"
        or "settings-products-expiry" or "settings-buying" or "settings-buying-numbers"
        or "settings-buying-transfers" or "settings-documents" or "pos-expiry-warning"
        or "settings-opening-hours" or "purchase-charges" or "open-shift-hours";

    /// <summary>A week with Sunday closed, Saturday open from nine until one at night, and every other day nine to ten.</summary>
    private static OpeningHoursDto SampleHours()
    {
        var days = OpeningHoursDto.DayKeys.Select(d => d switch
        {
            "sun" => new OpeningDayDto(d, true, null, null),
            "sat" => new OpeningDayDto(d, false, "09:00", "01:00"),       // late night, a new business day
            _ => new OpeningDayDto(d, false, "09:00", "22:00")
        }).ToList();
        return new OpeningHoursDto(true, days, 1);
    }
    private static bool IsSyncAndSecurityKey(string key) => key is
        "round4-seed" or "sync-paused" or "sync-unpair" or "settings-search"
        or "settings-sign-in" or "settings-backups" or "settings-history"
        or "settings-display" or "settings-pc-access"
        or "settings-backups-status" or "sync-unpair-waiting" or "stock-urdu"
        or "sale-detail-urdu-names";

    /// <summary>The given cloud status as a shop whose sync the owner paused a little while ago, with its details filled in.</summary>
    private static CloudStatusDto SamplePaused(CloudStatusDto now) =>
        now with
        {
            State = "paused",
            LastSyncUtc = DateTime.UtcNow.AddMinutes(-42),
            PendingEvents = 3,
            DeadLetters = 0,
            CloudUrl = now.CloudUrl ?? "https://cloud.privelio.example/",
            Detail = "Sync was paused by Owner. Nothing is sent to PriveLio Cloud until it is resumed; " +
                     "records wait safely on the store PC.",
            Paused = true,
            PausedAtUtc = DateTime.UtcNow.AddMinutes(-40),
            PausedBy = "Owner"
        };
    private static bool ExpiredPasswordBeforeSignIn(MainViewModel main, string key)
    {
        // The expired sign-in needs a user whose password actually has a date, so the demo's
        // cashier is named instead of sending an empty username on to be refused.
        if (key == "sign-in-expired" && main.Screen is LoginViewModel login)
        {
            login.Username = "sana";
            login.ExpiredMessage = "Your password has expired. Choose a new one to sign in. It must follow " +
                "the shop's rules, and differ from the one it replaces.";
            login.ExpiredMode = true;
            return true;
        }
        return false;
    }
    private static bool IsExplanationKey(string key) => key is
        "sync-neutral" or "plan-neutral" or "settings-printers-sample" or "purchase-charges-posted"
        or "reports-daily-yesterday" or "reports-profit-last-month" or "reports-titles-last-month"
        or "reports-missed-last-month";

    /// <summary>
    /// The explanation shots: the neutral-address paragraphs, one saved-printer sample per kind,
    /// a delivery's charges as they print, and the secondary period choices on the reports screen. A
    /// report is captured while the screen settles, so each period is chosen, then waited out and
    /// settled before the screen is read.
    /// </summary>
    private static async Task<bool> ExplanationDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            // The sync page, the site placeholder on the Cloud tab, the Plan page's paragraphs.
            case "sync-neutral":
                await shell.NavigateAsync("sync");
                await SettleAsync(shell);
                if (shell.Store.Cloud.CloudUrl is not null)
                {
                    shell.Store = shell.Store with { Cloud = shell.Store.Cloud with { CloudUrl = NeutralCloud } };
                    shell.Session.Store = shell.Store;
                    if (shell.Page is SyncFbrViewModel syncPage)
                    {
                        syncPage.ShowStoreAgain();
                    }

                    _afterShotAsync = shell.RefreshStatusAsync;
                }

                break;
            case "plan-neutral":
                await shell.NavigateAsync("plan");
                await SettleAsync(shell);
                if (shell.Page is PlanLicenceViewModel plan && plan.Account is not null)
                {
                    plan.Account = plan.Account with { Portal = plan.Account.Portal with { CloudUrl = NeutralCloud } };
                }

                break;

            // The three saved printers as Settings lists them: a till, a kitchen, and the office laser for bills.
            case "settings-printers-sample":
                await shell.NavigateAsync("settings?section=printer");
                await SettleAsync(shell);
                if (shell.Page is SettingsViewModel printers)
                {
                    UseSamplePrinters(printers.Printers);
                    await ScrollHomeAsync();
                }

                break;

            // A bill saved with the charge split, the owner's share with its taxes beside it.
            case "purchase-charges-posted":
                await shell.NavigateAsync("purchases");
                await SettleAsync(shell);
                if (shell.Page is PurchasesViewModel purchases)
                {
                    foreach (var bill in purchases.Bills.Take(40))
                    {
                        var detail = await api.PurchaseAsync(bill.Id);
                        if (detail?.Charges is { Count: > 1 } charges &&
                            charges.Any(c => c.OnSupplierBill) && charges.Any(c => !c.OnSupplierBill))
                        {
                            await purchases.OpenAsync(detail.Id);
                            await Task.Delay(500);
                            break;
                        }
                    }
                }

                break;

            // The three period screens the secondary choices cover, yesterday on the closed days sheet
            // and last month on the sales-performance screens.
            case "reports-daily-yesterday":
                await shell.NavigateAsync("reports");
                await SettleAsync(shell);
                if (shell.Page is ReportsViewModel daily)
                {
                    daily.Date = daily.Date.AddDays(-1);
                    await Task.Delay(900);
                    await SettleAsync(shell);
                }

                break;
            case "reports-profit-last-month":
            case "reports-titles-last-month":
            case "reports-missed-last-month":
                await shell.NavigateAsync("reports");
                await SettleAsync(shell);
                if (shell.Page is ReportsViewModel reports)
                {
                    reports.Tab = key switch
                    {
                        "reports-profit-last-month" => "profit",
                        "reports-missed-last-month" => "missed",
                        _ => "titles"
                    };
                    await Task.Delay(600);
                    await reports.PeriodCommand.ExecuteAsync("last-month");
                    await Task.Delay(900);
                    await SettleAsync(shell);
                }

                break;
            default:
                return false;
        }

        return true;
    }
}
