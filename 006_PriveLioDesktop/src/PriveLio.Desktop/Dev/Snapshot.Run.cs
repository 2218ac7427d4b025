/*
 * Drives a screenshot run against live view models in a borderless window placed far off-screen.
 * Each stage is captured by ShootAsync for every requested size into the output directory. A few
 * --only keys render a screen before any server call. Otherwise the run checks server health,
 * captures sign-in and logs in from environment variables. It then either captures each key in the
 * --only list or walks a fixed, numbered tour of pages and dialogs. A trace listener gathers
 * data-binding errors for the whole run, and any exception is written to snapshot-error.txt with
 * exit code 1.
 */
using System.IO;
using System.Windows;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Renders each screen off-screen and writes PNGs - a stand-in for the browser
/// QA step when the job is a .NET client. It drives the real view models, so
/// loaders, dialogs and error text are real.
///
/// Usage: PriveLio.Desktop.Dev --snapshot [dir] [--sizes 1366x728,1024x560] [--only sales]
///        PriveLio.Desktop.Dev --snapshot [dir] --only join   (renders the unpaired PC screen)
/// </summary>
internal static partial class Snapshot
{
    /// <summary>
    /// Returns 0 after a finished run or a single early capture, and 1 when any step throws. Flag
    /// values are read with ArgAfter, and bare switches such as --with-pin are tested with Contains
    /// on the whole argument array.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, IServiceProvider services)
    {
        // The output folder is the value after --snapshot, or a screenshots folder under the
        // current directory when that flag is absent. Sizes default to the single entry
        // "1366x728@1". A list such as "1366x728,1024x560" gives one ParseSize result per entry.
        var outDir = ArgAfter(args, "--snapshot")
            ?? Path.Combine(Environment.CurrentDirectory, "screenshots");
        var sizes = (ArgAfter(args, "--sizes") ?? "1366x728@1")
            .Split(',')
            .Select(ParseSize)
            .ToList();
        Directory.CreateDirectory(outDir);

        var api = services.GetRequiredService<StoreApi>();
        var main = services.GetRequiredService<MainViewModel>();

        // The window hosts whatever screen later stages put in place.
        var host = new System.Windows.Controls.ContentControl { Focusable = false };
        // At -30000,-30000, with no border, taskbar entry or activation, the window stays out of
        // view. Show is still called so the hosted content is laid out as in a normal window.
        var window = new Window
        {
            Content = host,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = -30000, Top = -30000,
            // The app's page background, not the OS window colour.
            Background = (System.Windows.Media.Brush)
                Application.Current.FindResource("Ink50Brush"),
            FontFamily = (System.Windows.Media.FontFamily)
                Application.Current.FindResource("SansFont"),
            UseLayoutRounding = true,
        };
        System.Windows.Media.TextOptions.SetTextFormattingMode(
            window, System.Windows.Media.TextFormattingMode.Ideal);
        window.Show();

        // Bindings that resolve to nothing record no field at all - not an
        // exception - so the shots show a blank value with the form intact.
        var bindingErrors = new BindingErrorLog();
        // Refresh reloads the trace settings before the listener is attached. The Error level
        // limits the listener to error events, and those events become binding-errors.txt.
        System.Diagnostics.PresentationTraceSources.Refresh();
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level =
            System.Diagnostics.SourceLevels.Error;

        try
        {
            // The join, PC-role and crash-window keys are handled before HealthAsync, so they
            // render without a server. Each one returns after its own capture.
            if (ArgAfter(args, "--only") == "join")
            {
                main.ShowJoin(
                    "This PC's pairing with the store server was withdrawn. Ask the owner for a new code on the store PC.");
                host.Content = main.Screen;
                await ShootAsync(window, sizes, outDir, ArgAfter(args, "--name") ?? "join");
                return 0;
            }

            var only = ArgAfter(args, "--only");
            // The null-forgiving use below relies on IsPcRoleKey returning false for a null --only
            // value.
            if (IsPcRoleKey(only))
            {
                var key = only!;
                host.Content = await PcRoleScreenAsync(services, main, key);
                await ShootAsync(window, sizes, outDir, ArgAfter(args, "--name") ?? key);
                return 0;
            }

            if (ArgAfter(args, "--only") == "crash-window")
            {
                // The crash window uses only the first size's scale, and its result is returned
                // directly as the exit code.
                return await CrashWindowAsync(
                    outDir, ArgAfter(args, "--name") ?? "crash-window", sizes[0].Scale);
            }

            // Fail early with a readable message if the server is not there.
            await api.HealthAsync();

            // BeforeSignIn decides whether the key names a screen shown before sign-in. When it
            // does, that screen is captured after the health check and the run ends.
            if (ArgAfter(args, "--only") is { } pre && BeforeSignIn(main, api, pre))
            {
                host.Content = main.Screen;
                await ShootAsync(window, sizes, outDir, ArgAfter(args, "--name") ?? pre);
                return 0;
            }

            // Every remaining path captures 01-sign-in, showing the business name from the setup
            // status.
            var setup = await api.SetupStatusAsync();
            main.ShowLogin(setup.BusinessName);
            host.Content = main.Screen;
            await ShootAsync(window, sizes, outDir, "01-sign-in");

            // The PIN variant is captured only with --with-pin, and only when the screen is a
            // LoginViewModel whose PIN options load with CanUsePin true.
            if (args.Contains("--with-pin") && main.Screen is LoginViewModel loginForPin)
            {
                await loginForPin.LoadPinOptionsAsync();
                if (loginForPin.CanUsePin)
                {
                    loginForPin.UsePinCommand.Execute(null);
                    await ShootAsync(window, sizes, outDir, "01-sign-in-pin");
                }
            }

            // The user comes from PRIVELIO_SNAPSHOT_USER (default "owner") and the password from
            // PRIVELIO_SNAPSHOT_PASSWORD (default empty). If LoginAsync throws, the catch below
            // records the error.
            var session = await api.LoginAsync(new(
                Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_USER") ?? "owner",
                Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_PASSWORD") ?? string.Empty,
                "snapshot"));

            await main.ShowShellAsync(session);
            // The cast expects ShowShellAsync to leave a ShellViewModel as the screen. Any other
            // type throws InvalidCastException, which ends in snapshot-error.txt.
            var shell = (ShellViewModel)main.Screen;
            host.Content = shell;

            // --only takes a comma list of flows or pages, one capture each.
            var detailOnly = ArgAfter(args, "--only");
            // A non-empty --only value switches to per-key captures and returns 0 after the loop,
            // skipping the fixed tour. For example, --only sales,stock captures sales and then
            // stock. An empty value falls through to the tour.
            if (detailOnly is { Length: > 0 })
            {
                foreach (var key in detailOnly.Split(','))
                {
                    // Toasts are cleared per key so a message from the previous key does not
                    // appear in this key's shot.
                    shell.Toasts.Clear();
                    // When DetailAsync returns true, the key was staged as a flow and is shot as
                    // staged. When it returns false, the else branch treats the key as a page
                    // route.
                    if (await DetailAsync(shell, api, key))
                    {
                        await SettleAsync(shell);
                        await ShootAsync(window, sizes, outDir, ArgAfter(args, "--name") ?? key);

                        // A flow's dialog sits above the page, so every shot after
                        // it would show the dialog again and never the screen
                        // behind it.
                        shell.Dialog = null;

                        // The synchronous hook runs first, then the async one. Both fields are
                        // cleared around their use, so each hook fires for one key only.
                        _afterShot?.Invoke();
                        _afterShot = null;
                        if (_afterShotAsync is { } afterShotAsync)
                        {
                            _afterShotAsync = null;
                            await afterShotAsync();
                        }
                    }
                    else
                    {
                        await shell.NavigateAsync(key);
                        await SettleAsync(shell);
                        await System.Windows.Threading.Dispatcher.Yield(
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        // Once the dispatcher is idle, every ScrollViewer in the host is returned
                        // to the top. A page shot therefore starts at its first row, whatever an
                        // earlier key scrolled.
                        foreach (var scroller in Descendants<System.Windows.Controls.ScrollViewer>(host))
                            scroller.ScrollToHome();

                        // When --name is given, it replaces the key in every file name built
                        // below, for each key in the list.
                        var name = ArgAfter(args, "--name") ?? key;
                        await ShootAsync(window, sizes, outDir, name);
                        if (shell.Page is SettingsViewModel settings)
                        {
                            // Each settings section gets its own shot after a 300 ms wait and a
                            // settle, named after the page and section key, such as
                            // settings-printer.
                            foreach (var section in settings.Sections)
                            {
                                settings.Section = section;
                                await Task.Delay(300);
                                await SettleAsync(shell);
                                HideNetworkPrinters(settings);
                                await ShootAsync(window, sizes, outDir, $"{name}-{section.Key}");
                            }
                        }

                        if (args.Contains("--with-profile"))
                        {
                            shell.Dialog = new MyProfileDialogViewModel(api, shell.Session);
                            await ShootAsync(window, sizes, outDir, $"{name}-profile");
                            shell.Dialog = null;
                        }

                        // Needs both --with-contract-price and --select, and matches the customer
                        // code ignoring case. The contract-price dialog opens only when that
                        // customer has at least one contract price.
                        if (shell.Page is CustomersViewModel profiled
                            && args.Contains("--with-contract-price")
                            && ArgAfter(args, "--select") is { } contractCustomer
                            && profiled.Customers.FirstOrDefault(c =>
                                string.Equals(c.Code, contractCustomer, StringComparison.OrdinalIgnoreCase)) is { } priced)
                        {
                            profiled.Selected = priced;
                            await Task.Delay(600);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-selected");
                            if (profiled.ContractPrices?.Items.FirstOrDefault() is { } contractPrice)
                            {
                                shell.Dialog = new ContractPriceDialogViewModel(
                                    api, profiled.ContractPrices!.CustomerName, contractPrice);
                                await ShootAsync(window, sizes, outDir, $"{name}-contract-price");
                                shell.Dialog = null;
                            }
                        }

                        // --select on its own selects the matching customer and shoots
                        // {name}-selected. With --with-contract-price as well, the same customer
                        // is selected and shot again here.
                        if (shell.Page is CustomersViewModel buyer
                            && ArgAfter(args, "--select") is { } buyerCode
                            && buyer.Customers.FirstOrDefault(c =>
                                string.Equals(c.Code, buyerCode, StringComparison.OrdinalIgnoreCase)) is { } picked)
                        {
                            buyer.Selected = picked;
                            await Task.Delay(300);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-selected");
                        }

                        if (shell.Page is CustomersViewModel openingCustomers
                            && args.Contains("--with-opening-balance")
                            && openingCustomers.Customers.OrderByDescending(c => c.Balance).FirstOrDefault() is { } customer)
                        {
                            openingCustomers.Selected = customer;
                            await Task.Delay(300);
                            await SettleAsync(shell);

                            shell.Dialog = new OpeningBalanceDialogViewModel(
                                api, PartyTypeDto.Customer, customer.Id, customer.Name, customer.Balance)
                            {
                                Amount = "4500",
                                AsOf = "30-06-2026",
                                Notes = "From the 2026 khata register, page 14",
                            };
                            await ShootAsync(window, sizes, outDir, $"{name}-opening-balance");
                            shell.Dialog = null;
                        }

                        if (shell.Page is PosViewModel
                            && args.Contains("--with-advance-payment"))
                        {
                            var advanceCustomers = await api.CustomersAsync(null);
                            var advanceHolder = advanceCustomers.FirstOrDefault(c => c.Advance > 0);
                            // No shot is taken unless some customer has an Advance above zero.
                            if (advanceHolder is not null)
                            {
                                // The amount due is 1250 above the advance, so an advance of 2000
                                // gives 3250. The first tender is blanked, then the advance tender
                                // and then the first tender are filled, in that order.
                                var due = advanceHolder.Advance + 1250m;
                                var dialog = new PaymentDialogViewModel(due, advanceHolder);
                                dialog.Tenders[0].Amount = string.Empty;
                                dialog.FillCommand.Execute(dialog.Tenders.Single(t =>
                                    t.Tender == TenderDto.Advance));
                                dialog.FillCommand.Execute(dialog.Tenders[0]);
                                shell.Dialog = dialog;
                                await ShootAsync(window, sizes, outDir, $"{name}-pay-from-advance");
                                shell.Dialog = null;
                            }
                        }

                        if (shell.Page is ImportsViewModel importsPage
                            && ArgAfter(args, "--import-file") is { } importFile)
                        {
                            // A missing or unrecognised --import-kind value falls back to
                            // Products.
                            var kind = ArgAfter(args, "--import-kind") switch
                            {
                                "openingstock" => ImportKindDto.OpeningStock,
                                "customers" => ImportKindDto.Customers,
                                "suppliers" => ImportKindDto.Suppliers,
                                _ => ImportKindDto.Products,
                            };

                            // Every step gets its own screenshot, ending on the
                            // batch it landed as in History.
                            var dialog = new ImportDialogViewModel(api, kind);
                            shell.Dialog = dialog;
                            // The dialog is shot at each step in order: file, columns after
                            // loading, and check after preview.
                            await ShootAsync(window, sizes, outDir, $"{name}-1-file");

                            await dialog.LoadFileAsync(importFile);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-2-columns");

                            await dialog.PreviewCommand.ExecuteAsync(null);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-3-check");

                            // The import runs only with --import-run, with SkipErrors set first.
                            // The 4-done shot exists only then, while the history shot below is
                            // always taken.
                            if (args.Contains("--import-run"))
                            {
                                dialog.SkipErrors = true;
                                await dialog.StartCommand.ExecuteAsync(null);
                                await SettleAsync(shell);
                                await ShootAsync(window, sizes, outDir, $"{name}-4-done");
                            }

                            shell.Dialog = null;
                            await importsPage.LoadAsync();
                            // After the reload, the first batch is selected, or nothing when the
                            // list is empty.
                            importsPage.Selected = importsPage.Batches.FirstOrDefault();
                            await Task.Delay(300);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-5-history");
                        }

                        if (shell.Page is SupplierReturnsViewModel returnsPage
                            && args.Contains("--with-return-dialogs"))
                        {
                            // ShowAll is set and given 500 ms before the {name}-all shot.
                            returnsPage.ShowAll = true;
                            await Task.Delay(500);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-all");

                            var dialog = new SupplierReturnDialogViewModel(api, true, null, null)
                            {
                                Reason = "Short date on the pack",
                                Reference = "Van 12",
                            };
                            await dialog.LoadAsync();
                            // When no suppliers load, the dialog keeps its current supplier.
                            dialog.Supplier = dialog.Suppliers.FirstOrDefault() ?? dialog.Supplier;
                            foreach (var query in new[] { "IT-MAIN-000007", "IT-MAIN-000004" })
                            {
                                // Each code is searched, and only the first item returned is
                                // added. A code with no match adds nothing.
                                var product = (await api.ProductsAsync(query, 1, 1)).Items.FirstOrDefault();
                                if (product is not null)
                                    await dialog.AddProductCommand.ExecuteAsync(product);
                            }
                            shell.Dialog = dialog;
                            await Task.Delay(400);
                            await ShootAsync(window, sizes, outDir, $"{name}-send");

                            // The credit dialog needs an open return. Its amount is the open claim
                            // minus 90, floored at zero and formatted with two decimals in
                            // invariant culture: a claim of 250 gives "160.00", and 60 gives
                            // "0.00".
                            if (returnsPage.Returns.FirstOrDefault(r => r.Status == "open")
                                is { } unclaimed)
                            {
                                var dialog2 = new SupplierCreditDialogViewModel(api, unclaimed)
                                {
                                    Amount = Math.Max(0, unclaimed.OpenClaim - 90)
                                        .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                                    SupplierReference = "CN-2026-114",
                                    WriteOffRest = true,
                                    Notes = "Two packs refused: seals broken",
                                };
                                shell.Dialog = dialog2;
                                await ShootAsync(window, sizes, outDir, $"{name}-credit");
                            }
                            // The dialog is cleared here whether or not the credit dialog replaced
                            // the send dialog.
                            shell.Dialog = null;
                        }

                        if (shell.Page is ReportsViewModel reports
                            && args.Contains("--report-tabs"))
                        {
                            // Each pair is a tab value and its file suffix, and several differ;
                            // for example, tab "aging" is written as {name}-ageing.
                            // StockReportTabShots appends further pairs after these.
                            foreach (var (tab, file) in new[]
                            {
                                    ("profit", "profit-loss"),
                                    ("stock", "stock-value"),
                                    ("aging", "ageing"),
                                    ("brands", "brands"),
                                    ("days", "day-by-day"),
                                    ("titles", "best-sellers"),
                                    ("tenders", "by-tender"),
                                    ("suppliers", "purchases-by-supplier"),
                                }.Concat(StockReportTabShots))
                            {
                                reports.Tab = tab;
                                await Task.Delay(700);
                                await SettleAsync(shell);
                                await ShootAsync(window, sizes, outDir, $"{name}-{file}");
                            }
                        }

                        // OpenDetailAsync is called only when --detail is present, and the detail
                        // shot is taken only if it returns true. Supplier pages then get one shot
                        // per detail tab.
                        if (args.Contains("--detail") && await OpenDetailAsync(shell.Page))
                        {
                            await Task.Delay(700);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-detail");

                            if (shell.Page is SuppliersViewModel suppliers)
                            {
                                foreach (var tab in new[] { "bills", "purchases", "returns" })
                                {
                                    suppliers.Tab = tab;
                                    await Task.Delay(600);
                                    await SettleAsync(shell);
                                    await ShootAsync(window, sizes, outDir, $"{name}-detail-{tab}");
                                }
                            }
                        }

                        if (shell.Page is PurchaseViewModel purchases
                            && args.Contains("--with-orders"))
                        {
                            // When no suppliers exist, the current supplier is kept, and the
                            // orders dialog is built for whatever supplier remains.
                            purchases.Supplier = purchases.Suppliers.FirstOrDefault() ?? purchases.Supplier;
                            await Task.Delay(300);
                            var orders = new PurchaseOrdersDialogViewModel(api, purchases.Supplier);
                            await orders.LoadAsync();
                            await Task.Delay(600);
                            shell.Dialog = orders;
                            await ShootAsync(window, sizes, outDir, $"{name}-orders");
                            shell.Dialog = null;
                        }

                        if (shell.Page is StockViewModel
                            && args.Contains("--with-count"))
                        {
                            var count = new StockCountDialogViewModel(api);
                            await count.LoadAsync();
                            await Task.Delay(500);
                            shell.Dialog = count;
                            await ShootAsync(window, sizes, outDir, $"{name}-count");
                            shell.Dialog = null;
                        }

                        if (shell.Page is CatalogViewModel
                            && args.Contains("--with-labels"))
                        {
                            var queued = new List<(ProductSummaryDto Product, int Copies)>();
                            foreach (var search in new[] { "Cooking oil", "Matchbox", "Bath soap" })
                            {
                                var product = (await api.ProductsAsync(search, 1, 1)).Items.FirstOrDefault();
                                if (product is not null)
                                    queued.Add((product, search == "Matchbox" ? 12 : 3));
                            }
                            shell.Dialog = new LabelDialogViewModel(
                                api, queued, shell.Session.Store.Labels, shell.Session.Printing)
                            {
                                Skip = "5",
                            };
                            await Task.Delay(400);
                            await ShootAsync(window, sizes, outDir, $"{name}-labels");
                            shell.Dialog = null;
                        }

                        if (shell.Page is PricingViewModel pricing
                            && args.Contains("--pricing-tabs"))
                        {
                            await Task.Delay(700);
                            await SettleAsync(shell);
                            await ShootAsync(window, sizes, outDir, $"{name}-lists");

                            pricing.Tab = "breaks";
                            await Task.Delay(400);
                            await ShootAsync(window, sizes, outDir, $"{name}-breaks");

                            pricing.Tab = "promotions";
                            await Task.Delay(400);
                            await ShootAsync(window, sizes, outDir, $"{name}-promotions");

                            shell.Dialog = new PromotionDialogViewModel(
                                api,
                                pricing.Promotions.FirstOrDefault(),
                                pricing.Brands,
                                pricing.Categories,
                                shell.Session.Store.BusinessDate,
                                true);
                            await ShootAsync(window, sizes, outDir, $"{name}-promotion");
                            shell.Dialog = null;
                        }

                        if (shell.Page is StockViewModel
                            && args.Contains("--with-branch-dialogs"))
                        {
                            var send = new SendToBranchDialogViewModel(api, null);
                            await send.LoadAsync();
                            var product = (await api.ProductsAsync("Cooking oil", 1, 1)).Items.FirstOrDefault();
                            if (product is not null)
                            {
                                // The send dialog gets a line of 5 only when the product search
                                // finds a match. Otherwise it opens with no lines.
                                send.Lines.Add(new AdjustmentLineRow(product) { Qty = "5" });
                            }
                            send.Reason = "Stock for the Cantt branch";
                            shell.Dialog = send;
                            await ShootAsync(window, sizes, outDir, $"{name}-send");

                            var arriving = new BranchTransfersDialogViewModel(api);
                            await arriving.LoadAsync();
                            await Task.Delay(400);
                            shell.Dialog = arriving;
                            await ShootAsync(window, sizes, outDir, $"{name}-arriving");
                            shell.Dialog = null;
                        }

                        if (shell.Page is StockViewModel
                            && args.Contains("--with-transfer"))
                        {
                            var transfer = new TransferDialogViewModel(api, true);
                            await transfer.LoadAsync(true);
                            var product = (await api.ProductsAsync("Cooking oil", 1, 1)).Items.FirstOrDefault();
                            if (product is not null)
                            {
                                var row = new AdjustmentLineRow(product);
                                // The CTN unit is chosen when the product has one. Otherwise the
                                // row keeps its default unit.
                                row.Unit = row.Units.FirstOrDefault(u => u.Code == "CTN") ?? row.Unit;
                                row.Qty = "1";
                                transfer.Lines.Add(row);
                            }
                            transfer.Reason = "Refill the oil shelf";
                            await Task.Delay(500);
                            shell.Dialog = transfer;
                            await ShootAsync(window, sizes, outDir, $"{name}-move");
                            shell.Dialog = null;
                        }

                        if (shell.Page is DayBookViewModel
                            && args.Contains("--with-cash-dialogs"))
                        {
                            var expense = new ExpenseDialogViewModel(api, shell.Session.Counter.Id, null);
                            await expense.LoadAsync();
                            // Category is null when no "utilities" code exists. Tenders[1] needs
                            // at least two tenders; an index error would end the run through the
                            // catch.
                            expense.Category = expense.Categories.FirstOrDefault(c => c.Code == "utilities");
                            expense.Amount = "8450";
                            expense.Tender = expense.Tenders[1];
                            expense.Payee = "Electricity bill (demo)";
                            expense.Reference = "Bill 09-2026";
                            shell.Dialog = expense;
                            await ShootAsync(window, sizes, outDir, $"{name}-expense");

                            shell.Dialog = new CashTransferDialogViewModel(
                                api, shell.Session.Counter.Id, null, null, true)
                            {
                                Amount = "5000",
                                Reference = "Deposit slip 4412",
                            };
                            await ShootAsync(window, sizes, outDir, $"{name}-bank");

                            shell.Dialog = new PeriodLockDialogViewModel(api, null)
                            {
                                ClosedThrough = "31-08-2026",
                                Reason = "August accounts sent to the accountant",
                            };
                            await ShootAsync(window, sizes, outDir, $"{name}-close-books");
                            shell.Dialog = null;
                        }

                        if (shell.Page is StaffPageViewModel staffPage
                            && staffPage.LanEnabled
                            && args.Contains("--with-till-code"))
                        {
                            // Shown only when the staff page reports LAN enabled and
                            // --with-till-code is passed. The code is fetched from the server.
                            shell.Dialog = new TerminalCodeDialogViewModel(await api.TerminalCodeAsync());
                            await ShootAsync(window, sizes, outDir, $"{name}-add-till");
                            shell.Dialog = null;
                        }
                    }
                }

                return 0;
            }

            // Without --only, the fixed tour runs: the empty till first, then the cart walkthrough
            // when PRIVELIO_SNAPSHOT_CART is set.
            await shell.NavigateAsync("pos");
            await SettleAsync(shell);
            await ShootAsync(window, sizes, outDir, "02-pos-empty");

            // Bill walkthrough. The numbered names keep the filesystem listing in
            // the order a user experiences, which is the point of having these.
            if (Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_CART") is { Length: > 0 } ours)
            {
                if (shell.Page is PosViewModel posPage)
                {
                    foreach (var query in ours.Split(','))
                    {
                        posPage.Query = query.Trim();
                        await posPage.SubmitQueryCommand.ExecuteAsync(null);
                    }
                    await Task.Delay(400);
                    await SettleAsync(shell);
                    await ShootAsync(window, sizes, outDir, "03-pos-bill");

                    // The payment dialog takes its total and customer from the till, as they stand
                    // after the queries above.
                    var dialog = new PaymentDialogViewModel(posPage.Total, posPage.Customer);
                    shell.Dialog = dialog;
                    await ShootAsync(window, sizes, outDir, "04-pos-payment");
                    shell.Dialog = null;

                    // The cart is cleared after the payment shot so the tour goes on from an empty
                    // till.
                    posPage.ClearCartCommand.Execute(null);
                }
            }

            // Numbering resumes at 05 after the fixed 01 to 04 names, and each extra dialog shot
            // takes the next number. A stock page with a balance adds NN-stock-adjustment right
            // after NN-stock and shifts every later page by one.
            var number = 5;
            foreach (var key in new[]
            {
                "sales", "catalog", "purchasing", "stock", "khata", "daybook", "reports", "sync", "terminal", "staff"
            })
            {
                // "terminal" is not a route. It opens settings on the printer section, but the
                // shot still carries the name terminal.
                await shell.NavigateAsync(key == "terminal" ? "settings" : key);
                await SettleAsync(shell);

                if (key == "terminal" && shell.Page is SettingsViewModel settings
                    && settings.Sections.FirstOrDefault(s => s.Key == "printer") is { } receipt)
                {
                    settings.Section = receipt;
                    await Task.Delay(300);
                    await SettleAsync(shell);
                    HideNetworkPrinters(settings);
                }

                // A customers page has its highest-balance customer selected before the shot, and
                // the payment dialog below reads that selection.
                if (shell.Page is CustomersViewModel customersPage
                    && customersPage.Customers.OrderByDescending(c => c.Balance).FirstOrDefault() is { } customer)
                {
                    customersPage.Selected = customer;
                    await Task.Delay(300);
                    await SettleAsync(shell);
                }

                await ShootAsync(window, sizes, outDir, $"{number++:D2}-{key}");

                // And one step deeper into each page, so the khata payment and the
                // stock adjustment are covered and not only their lists.
                if (shell.Page is CustomersViewModel customers && customers.Selected is { } selected)
                {
                    shell.Dialog = new PartyPaymentDialogViewModel(
                        api, PartyTypeDto.Customer, selected.Id, selected.Name, selected.Balance,
                        shell.Session.Counter.Id, PaymentPurposeDto.Settlement, 0, null);
                    await ShootAsync(window, sizes, outDir, $"{number++:D2}-receive-payment");
                    shell.Dialog = null;
                }

                if (shell.Page is StockViewModel stock && stock.Balances.FirstOrDefault() is { } balance)
                {
                    var adjust = new StockAdjustmentDialogViewModel(api, AdjustmentKindDto.Decrease)
                    {
                        Reason = "Counted 2 short on the shelf",
                    };
                    // The adjustment searches by the SKU of the first balance. If the search
                    // returns nothing, the dialog opens without a line.
                    var search = (await api.ProductsAsync(balance.Sku, 1, 1)).Items.FirstOrDefault();
                    if (search is not null)
                    {
                        adjust.AddProductCommand.Execute(search);
                    }
                    shell.Dialog = adjust;
                    await ShootAsync(window, sizes, outDir, $"{number++:D2}-stock-adjustment");
                    shell.Dialog = null;
                }
            }

            await shell.NavigateAsync("catalog");
            await SettleAsync(shell);
            // Only a catalog item with more than one unit is opened in the editor. Without one,
            // the shot is skipped and no number is used.
            if (shell.Page is CatalogViewModel catalog
                && catalog.Items.FirstOrDefault(i => i.Units.Count > 1) is { } multiUnit)
            {
                var editor = new ProductEditorViewModel(
                    api, await api.ProductAsync(multiUnit.Id));
                await editor.LoadAsync();
                shell.Dialog = editor;
                await ShootAsync(window, sizes, outDir, $"{number++:D2}-product-editor");
                shell.Dialog = null;
            }

            // Close-count dialog with two rows counted.
            if (shell.Shift is { } shiftForCount)
            {
                var count = new CloseShiftDialogViewModel(api, shiftForCount);
                shell.Dialog = count;
                // Needs an open shift and at least three count rows. The first and third rows are
                // given counts.
                count.Rows[0].Count = "1";
                count.Rows[2].Count = "3";
                await ShootAsync(window, sizes, outDir, $"{number++:D2}-close-shift-count");
                shell.Dialog = null;
            }

            // Proof that Urdu shapes and joins on the receipt raster. Two natural widths.
            SaveRasterSample(outDir, Printing.PrinterProfile.Default80("sample"), "raster-urdu-80mm.png");
            SaveRasterSample(outDir, Printing.PrinterProfile.Default58("sample"), "raster-urdu-58mm.png");

            Console.WriteLine($"Screenshots written to {outDir}");
            return 0;
        }
        catch (Exception err)
        {
            // A failure mid walkthrough is written beside the shots rather than lost.
            await File.WriteAllTextAsync(
                Path.Combine(outDir, "snapshot-error.txt"), err.ToString());
            // Returns 1 after the error file is written, and the finally block below still runs.
            return 1;
        }
        finally
        {
            // The window is closed and the listener detached whether the run succeeded or failed.
            window.Close();
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingErrors);
            // binding-errors.txt is written only when errors were logged, with each distinct line
            // once.
            var lines = bindingErrors.Lines;
            if (lines.Count > 0)
                await File.WriteAllLinesAsync(
                    Path.Combine(outDir, "binding-errors.txt"), lines.Distinct());
        }
    }
}
