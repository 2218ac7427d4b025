using System.IO;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using PriveLio.Printing;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Renders screens from sample data, so the layout can be checked and screenshots taken without a real shop's
/// details in them.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>Fills the printer settings with two sample printers instead of the ones attached to this machine.</summary>
    private static void UseSamplePrinters(PrinterSettingsViewModel printers)
    {
        var sample = new PrinterInfo[]
        {
            new("Thermal receipt printer (sample)", "Generic / Text Only", "USB001", false, true, 80),
            new("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:", true, false, 0),
        };
        printers.Detected.Clear();
        foreach (var printer in sample)
        {
            printers.Detected.Add(printer);
        }

        // A shop whose receipt printer is network raw, set by a previous version or by hand: history is never rewritten, and
        // it appears as what it is, kept, which is exactly the screenshot that has to stay possible to take.
        var keptPrinter = printers.PrinterChoices.FirstOrDefault(choice => choice.Value == "network");
        var receiptChoices = new List<ChoiceOption> { new(string.Empty, "No printer: show receipts on screen") };
        receiptChoices.AddRange(sample.Select(printer => new ChoiceOption(printer.Name, printer.Describe())));
        if (keptPrinter is not null)
        {
            receiptChoices.Add(keptPrinter);
        }

        printers.PrinterChoices = receiptChoices;
        printers.PrinterChoice = receiptChoices[1];

        printers.LabelPrinterChoices =
        [
            new ChoiceOption(string.Empty, "No label printer: labels are made as a PDF"),
            .. sample.Select(printer => new ChoiceOption(printer.Name, printer.Describe())),
        ];
        printers.LabelPrinterChoice = printers.LabelPrinterChoices[0];

        printers.A4PrinterChoices =
        [
            new ChoiceOption(string.Empty, "Windows' default printer (through its PDF program)"),
            .. sample.Select(printer => new ChoiceOption(printer.Name, printer.Describe())),
        ];
        printers.A4PrinterChoice = printers.A4PrinterChoices[0];
        printers.DetectionHint = null;
        printers.Hide(_ => false);
    }

    /// <summary>Keys for the screens that <see cref="OrdersAndBranchesDetailAsync"/> opens itself, because none of them is a nav button.</summary>
    private static bool IsOrdersAndBranchesKey(string? key) => key is
        "staff-add-till-sample" or "staff-till-paired-sample"
        or "settings-backups-neutral" or "branch-send-sample" or "branch-send-post" or "branch-arriving"
        or "branch-receive-post" or "transfer-sent-detail" or "expense-sample"
        or "order-handover" or "order-detail" or "order-pay-from-advance" or "order-seed" or "settings-backups-neutral-schedule";

    private static async Task<bool> OrdersAndBranchesDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "staff-add-till-sample" or "staff-till-paired-sample":
            {
                await shell.NavigateAsync("staff");
                await SettleAsync(shell);
                if (shell.Page is not StaffPageViewModel staff)
                {
                    return true;
                }

                // A sample connection address and certificate, and the other answer an add till card can give: a pairing code.
                var endpoint = new LanStatusDto(true, StoreApi.DefaultLanPort, new[] { SampleLanAddress }, SampleFingerprint);
                staff.Lan = endpoint;
                staff.Certificates = new LanCertificatesDto(
                    new LanCertificateDto(SampleFingerprint, DateTime.UtcNow.AddDays(-74), DateTime.UtcNow.AddDays(1021)),
                    null, null, null, null);
                if (key == "staff-till-paired-sample")
                {
                    var version = (await api.HealthAsync()).Version;
                    var paired = new TerminalDto(
                        Guid.NewGuid(), "Counter 2 PC (sample)", "active", DateTime.UtcNow.AddMinutes(-6), DateTime.UtcNow.AddMinutes(-1),
                        false, version, "current");
                    staff.Terminals.Clear();
                    staff.Terminals.Add(paired);
                    staff.TillRows.Clear();

                    // One till paired a few minutes ago, on this version.
                    staff.TillRows.Add(TillRow.Of(paired, version));
                }
                else
                {
                    shell.Dialog = new TerminalCodeDialogViewModel(
                        new TerminalPairingCodeDto(SampleTillCode, DateTime.UtcNow.AddMinutes(15), endpoint));
                }

                return true;
            }

            case "branch-send-sample" or "branch-send-post":
            {
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                var send = new SendToBranchDialogViewModel(api);
                await send.LoadAsync();

                // The Township branch when the shop has one; each product in the unit it is sent in.
                send.Branch = send.Branches.FirstOrDefault(b => b.Name.Contains("Township", StringComparison.OrdinalIgnoreCase))
                              ?? send.Branch;
                foreach (var (title, variant, unit, qty) in BranchSendLines)
                {
                    var product = (await api.ProductsAsync(title, pageSize: 8)).Items
                        .FirstOrDefault(p => p.Title == title && p.Variant == variant);
                    if (product is null)
                    {
                        continue;
                    }

                    var withUnit = new AdjustmentLineRow(product);
                    withUnit.Unit = withUnit.Units.FirstOrDefault(u => u.Code == unit) ?? withUnit.Unit;
                    withUnit.Qty = qty;
                    send.Lines.Add(withUnit);
                }

                send.Reason = "New lines for Township to try (demo)";
                if (key == "branch-send-sample")
                {
                    shell.Dialog = send;
                    await Task.Delay(400);
                    return true;
                }

                await send.ConfirmCommand.ExecuteAsync(null);
                if (send.Sent is { } branchTransfer)
                {
                    shell.Notify($"{branchTransfer.Number}: sent to {send.Branch?.Name}. It reaches the other branch at the next sync with PriveLio Cloud.",
                        ToastKind.Success);
                }
                else
                {
                    shell.Notify(send.Error ?? "Not sent.", ToastKind.Warning);
                }

                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                return true;
            }

            case "branch-arriving" or "branch-receive-post":
            {
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);

                // One line counted in a little short, with a note saying why. On the post it is then counted in,
                // so the screen that follows is the change the post records.
                var inbox = new BranchTransfersDialogViewModel(api);
                await inbox.LoadAsync();
                await Task.Delay(400);
                var rusk = inbox.Lines.FirstOrDefault(l => l.Line.Title == "Rusk");
                if (rusk is not null && decimal.TryParse(rusk.Received, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var doneQty) && doneQty > 0)
                {
                    rusk.Received = (doneQty - 1m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    inbox.Note = "One pack of rusk crushed in the van (demo)";
                }

                if (key == "branch-arriving")
                {
                    shell.Dialog = inbox;
                    return true;
                }

                await inbox.ReceiveCommand.ExecuteAsync(null);
                shell.Notify(inbox.Status ?? inbox.Error ?? "Nothing was counted in.", inbox.Status is null ? ToastKind.Warning : ToastKind.Success);
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                return true;
            }

            case "transfer-sent-detail":
            {
                await shell.NavigateAsync("transfers");
                await SettleAsync(shell);
                if (shell.Page is TransfersViewModel transfers
                    && transfers.Rows.FirstOrDefault(r => r.Kind == "sent") is { } outgoing)
                {
                    await transfers.OpenCommand.ExecuteAsync(outgoing);
                    await Task.Delay(400);
                }

                return true;
            }

            case "expense-sample":
            {
                await shell.NavigateAsync("expenses");
                await SettleAsync(shell);

                // The month's electricity bill, entered once the lookups have loaded: Utilities, paid in cash.
                var expense = new ExpenseDialogViewModel(api, shell.Session.Counter.Id, shell.Store);
                await expense.LoadAsync();
                expense.Category = expense.Categories.FirstOrDefault(c => c.Code == "utilities") ?? expense.Category;
                expense.Amount = "8450";
                expense.Tender = expense.Tenders.First(t => t.Tender == PriveLio.Contracts.V1.TenderDto.Cash);
                expense.Payee = "Electricity company (demo)";
                expense.Reference = "Bill 09-2026";
                expense.Notes = "September bill";
                shell.Dialog = expense;
                await Task.Delay(300);
                return true;
            }

            case "order-seed":
            {
                await OrderSeedAsync(shell, api);
                await shell.NavigateAsync("pending");
                return true;
            }

            case "order-handover" or "order-detail" or "order-pay-from-advance":
            {
                await shell.NavigateAsync("pending");
                await SettleAsync(shell);
                if (shell.Page is not PendingDeliveriesViewModel pending)
                {
                    return true;
                }

                // The hostel's open order, selected so its detail loads.
                var picked = pending.Orders.FirstOrDefault(o => o.CustomerName.StartsWith("Hostel mess", StringComparison.Ordinal));
                if (picked is null)
                {
                    return true;
                }

                pending.Selected = picked;
                for (var i = 0; i < 40 && pending.Detail?.Id != picked.Id; i++)
                {
                    await Task.Delay(50);
                }

                // Give the detail time to draw; the detail shot stops here.
                await Task.Delay(300);
                if (key == "order-detail")
                {
                    return true;
                }

                if (pending.Detail is not { } detail)
                {
                    return true;
                }

                var pick = new DeliverOrderDialogViewModel(detail, shell.Session.Store.Fiscal.PosFee, shell.Session.Receipt.Rounding);
                if (key == "order-handover")
                {
                    shell.Dialog = pick;
                    return true;
                }

                var customer = (await api.CustomersAsync(detail.CustomerName)).FirstOrDefault(c => c.Id == detail.CustomerId);
                var payment = new PaymentDialogViewModel(
                    pick.Total, customer, shell.Session.Store.Payments, shell.Session.Store.MoneyAccounts,
                    khata: shell.Session.Store.Khata);
                var allAdvance = payment.Tenders.FirstOrDefault(t => t.Tender == TenderDto.Advance);
                if (allAdvance is not null && allAdvance.IsEnabled)
                {
                    // Clear the first tender, take the advance, and put whatever is still owed back on the first tender.
                    payment.Tenders[0].Amount = string.Empty;
                    payment.FillCommand.Execute(allAdvance);
                    if (payment.Remaining > 0)
                    {
                        payment.FillCommand.Execute(payment.Tenders[0]);
                    }
                }

                shell.Dialog = payment;
                return true;
            }

            case "settings-backups-neutral" or "settings-backups-neutral-schedule":
            {
                if (key == "settings-backups-neutral")
                {
                    // A password, a schedule and a fresh backup, so the page has something to show.
                    await BackupsSeedAsync(api);
                }

                var neutralSettings = await SettingsPageAsync(shell, "backups");
                if (neutralSettings is null)
                {
                    return true;
                }

                // Wait for the status, then show neutral folders instead of this machine's.
                for (var waitedNeutral = 0; waitedNeutral < 40 && neutralSettings.Backups is null; waitedNeutral++)
                {
                    await Task.Delay(50);
                }

                await Task.Delay(400);
                if (neutralSettings.Backups is { } neutralStatus)
                {
                    neutralSettings.Backups = Neutral(neutralStatus);
                }

                if (!string.IsNullOrWhiteSpace(neutralSettings.BackupCopyTo))
                {
                    neutralSettings.BackupCopyTo = NeutralCopyFolder;
                }

                await Task.Delay(200);

                // Each backup shot opens at its own card.
                if (key.EndsWith("-schedule", StringComparison.Ordinal))
                {
                    await ScrollToCardAsync("Backup schedule", "Save backup schedule", true);
                }
                else
                {
                    await ScrollToCardAsync("Backups", "Back up now", false);
                }

                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>One backup path swapped for a neutral one, wherever it appears: the two folders, the schedule, and every message repeating one.</summary>
    private static BackupStatusDto Neutral(BackupStatusDto status)
    {
        string Swap(string text) =>
            status.SecondCopy?.Path is { Length: > 0 } second
                ? text.Replace(second, NeutralCopyFolder, StringComparison.OrdinalIgnoreCase)
                : text;
        return status with
        {
            Folder = NeutralBackupFolder,
            CopyTo = status.CopyTo is null ? null : NeutralCopyFolder,
            Schedule = status.Schedule?.CopyTo is null ? status.Schedule : status.Schedule with { CopyTo = NeutralCopyFolder },
            SecondCopy = status.SecondCopy is not { } copy
                ? null
                : copy with
                {
                    Path = copy.Path is null ? null : NeutralCopyFolder,
                    Message = Swap(copy.Message),
                    LastError = copy.LastError is null ? null : Swap(copy.LastError),
                },
        };
    }

    /// <summary>
    /// Backups to show for real rather than described: the store's password when one is given and none is set yet,
    /// a nightly schedule with its retention, a second-copy folder when one is given, and one backup taken now.
    /// </summary>
    private static async Task BackupsSeedAsync(StoreApi api)
    {
        // A second-copy folder only when one is given and it exists; otherwise the stored one stays.
        var copyTo = Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_COPY_DIR");
        if (!(await api.BackupsAsync()).Encrypted
            && Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_PASSWORD") is { Length: >= 8 } password)
        {
            await api.SetBackupPasswordAsync(password);
        }

        var before = await api.BackupSettingsAsync();
        await api.SaveBackupSettingsAsync(new SaveBackupSettingsRequest(
            "21:00", true, 30, 90,
            string.IsNullOrWhiteSpace(copyTo) || !Directory.Exists(copyTo) ? before.CopyTo : copyTo,
            3,
            before.Version));
        await api.BackUpNowAsync();
    }

    /// <summary>
    /// Seeds one open order of four staples for the hostel, topping up its advance first when it is low. The hostel
    /// is looked up rather than created, and left alone if an order for it is already open.
    /// </summary>
    private static async Task OrderSeedAsync(ShellViewModel shell, StoreApi api)
    {
        var hostel = (await api.CustomersAsync("Hostel mess")).FirstOrDefault();
        if (hostel is null)
        {
            return;
        }

        if ((await api.OrdersAsync("open")).Any(o => o.CustomerId == hostel.Id))
        {
            return;
        }

        // An advance that no longer covers the order is topped up in cash, into the main cash account when there is one.
        if (hostel.Advance < 10000m)
        {
            var till = shell.Session.Store.MoneyAccounts?.FirstOrDefault(a => a.Tender == TenderDto.Cash && a.IsActive && a.IsMain)
                       ?? shell.Session.Store.MoneyAccounts?.FirstOrDefault(a => a.Tender == TenderDto.Cash && a.IsActive);
            await api.PostPaymentAsync(new PostPartyPaymentRequest(
                Guid.NewGuid(), PartyTypeDto.Customer, hostel.Id, 20000m, TenderDto.Cash,
                "Hostel fund, October (demo)", null, "Advance for October's groceries", PaymentPurposeDto.Settlement, till?.Id));
        }

        // Each product as the catalogue titles it, in the unit given or else its base unit.
        var lines = new List<OrderLineInput>();
        foreach (var (title, variant, unit, qty) in new (string, string?, string, decimal)[]
                 {
                     ("Sella rice", null, "KG", 20m),
                     ("Chana daal", null, "KG", 5m),
                     ("Cooking oil", "5 litre bottle", "PCS", 2m),
                     ("Toilet cleaner", "500 ml bottle", "PCS", 3m),
                 })
        {
            var product = (await api.ProductsAsync(title, pageSize: 8)).Items
                .FirstOrDefault(p => p.Title == title && (variant is null || p.Variant == variant));
            if (product is null)
            {
                continue;
            }

            var lineUnit = product.Units.FirstOrDefault(x => x.Code == unit) ?? product.Units.Single(x => x.IsBase);
            lines.Add(new OrderLineInput(product.Id, lineUnit.Id, qty));
        }

        await api.CreateOrderAsync(new CreateOrderRequest(
            Guid.NewGuid(), hostel.Id, lines, null,
            "Monthly groceries, collected over the week (demo)", null));
    }

    private static bool IsLotsAndQuickAddKey(string key) => key.StartsWith("r8-", StringComparison.Ordinal);
}
