using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using System.Windows.Controls;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Showroom stops for the screenshot harness. Each stop lands on a screen in a state worth
/// showing: a dialog open, a card scrolled to, a record expanded.
/// </summary>
internal static partial class Snapshot
{
    public static async Task<bool> ApplyAsync(string key, ShellViewModel? shell, StoreApi? api)
    {
        switch (key)
        {
            // The seeded khata accounts, then the Khata tab.
            case "khata-seed":
                await KhataSeedAsync(shell, api);
                await shell.NavigateAsync("khata");
                break;
            case "settings-khata" or "settings-khata-end":
                var settings = await SettingsPageAsync(shell, "payments");
                if (settings is null)
                    break;
                settings.FillKhata(await api.KhataSettingsAsync());
                settings.KhataApproval = true;
                settings.OverdueWarn = true;
                settings.KhataOverdueDays = "30";
                settings.AllocationChoose = true;
                await ScrollToCardAsync("Khata (bills on account)", "Save khata rules", key.EndsWith("-end", StringComparison.Ordinal));
                break;
            case "settings-statements" or "settings-statements-end":
                settings = await SettingsPageAsync(shell, "payments");
                if (settings is null)
                    break;
                settings.FillStatements(await api.StatementSettingsAsync());
                settings.StatementPerBill = true;
                settings.StatementItems = true;
                settings.StatementReceipt = true;
                settings.StatementFooter = DemoFooter.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
                await ScrollToCardAsync("Statements", "Save statements", key.EndsWith("-end", StringComparison.Ordinal));
                break;
            case "settings-cash-approval":
                // Supervisor gate on for transfers from 50,000, scrolled down to the save button.
                settings = await SettingsPageAsync(shell, "cash");
                if (settings is null)
                    break;
                settings.FillCash(await api.CashSettingsAsync());
                settings.TransferApproval = true;
                settings.TransferApprovalFrom = "50000";
                await ScrollToCardAsync("Cash & shifts", "Save cash & shifts", true);
                break;
            case "settings-expense-categories":
                // The categories admin by itself, scrolled onto its own card.
                settings = await SettingsPageAsync(shell, "cash");
                if (settings is not null)
                {
                    await Task.Delay(400);
                    await ScrollToCardAsync("Expense categories", null, false);
                }
                break;
            case "expense-category-add":
                // The add-category modal open, with a commonly-wanted name already typed.
                settings = await SettingsPageAsync(shell, "cash");
                if (settings is not null)
                {
                    await Task.Delay(400);
                    await ScrollToCardAsync("Expense categories", null, false);
                    shell.Dialog = new ExpenseCategoryDialogViewModel(api, null) { Name = "Staff meals" };
                }
                break;
            // Money accounts: the settings page with the store's accounts.
            case "settings-money-accounts":
                settings = await SettingsPageAsync(shell, "money-accounts");
                if (settings is not null)
                {
                    await Task.Delay(400);
                }
                break;
            case "money-account-add":
                // A bank account being added, with its number and opening balance typed.
                settings = await SettingsPageAsync(shell, "money-accounts");
                if (settings is not null)
                {
                    await Task.Delay(300);
                    var editor = new MoneyAccountEditorDialogViewModel(api, null)
                    {
                        Name = "HBL savings",
                        Number = "PK36HABB0001234567890123",
                        OpeningAmount = "85,000",
                        OpeningAsOf = "01-09-2026",
                    };
                    editor.Kind = editor.KindChoices[0];
                    shell.Dialog = editor;
                }
                break;
            case "money-opening-adjust":
                // Redoing the opening of an account, with the reduce tick set when it already has
                // postings on it.
                settings = await SettingsPageAsync(shell, "money-accounts");
                if (settings is not null)
                {
                    await Task.Delay(300);
                    var counter = await api.MoneyAccountSettingsAsync();
                    var account = counter.Accounts.FirstOrDefault(a => a.Name == DemoBankAccount)
                        ?? counter.Accounts.First(a => a.Kind == MoneyAccountKindDto.Bank);
                    shell.Dialog = new MoneyOpeningDialogViewModel(api, account)
                    {
                        Amount = "10,000",
                        AsOf = "01-09-2026",
                        Reduce = account.HasPostings ?? false,
                        Notes = "Cheque that had not cleared on 1 September",
                    };
                }
                break;
            // A credit sale past the customer's limit: the payment dialog with part in cash and the
            // rest filled on credit.
            case "pay-khata-over":
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var approvalBuyer = await DemoCustomerAsync(api);
                if (approvalBuyer is not null)
                {
                    var override_ = approvalBuyer.CreditLimit ?? 0m;
                    var dialog = new PaymentDialogViewModel(Math.Max(1250m, override_ - approvalBuyer.Balance + 900m), approvalBuyer, shell.Store.Payments, shell.Store.MoneyAccounts, khata: shell.Store.Khata);
                    dialog.Tenders[0].Amount = "250";
                    dialog.FillCommand.Execute(dialog.Tenders.Single(t => t.Tender == TenderDto.OnAccount));
                    shell.Dialog = dialog;

                    await SettleAsync(shell);
                    await ScrollToEndAsync(s => Descendants<TextBlock>(s).Any(t => t.Text == "Cash handed over"));
                }
                break;
            // A credit sale the khata rules warn about: the server's refusal shown as the warning dialog.
            case "pos-khata-warning":
            {
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var denial = await DemoRefusalAsync(shell, api);
                if (denial is not null && KhataAsk.IsWarning(denial))
                    shell.Dialog = new KhataWarningDialogViewModel(denial.Message, KhataAsk.Facts(denial));
                break;
            }
            // A credit-over-limit bill awaiting a manager: the refusal's wording without its questions,
            // sent as a credit override request.
            case "pos-khata-approval":
            {
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var refusal = await DemoRefusalAsync(shell, api);
                if (refusal is null)
                    break;
                var reason = refusal.Message
                    .Replace(" A manager can approve this bill.", string.Empty, StringComparison.Ordinal)
                    .Replace(" Put it on khata anyway?", string.Empty, StringComparison.Ordinal);
                var request = new CreateApprovalRequest("sale_credit", ["sale.credit_override"], Guid.Empty, string.Empty,
                    null, null, null, null, null,
                    new SaleCreditApprovalInput(Guid.NewGuid(), Guid.NewGuid(), 1000m),
                    null, null, null, null, null, null);
                var manager = new ManagerApprovalDialogViewModel(api, request, reason, null);
                await manager.LoadAsync();
                shell.Dialog = manager;
                break;
            }
            // The demo customer's khata over all dates: the statement, the unpaid bills, collecting
            // against them, and the statement's print dialog.
            case "khata-statement" or "khata-pay-bills" or "khata-unpaid" or "khata-statement-print":
                await shell.NavigateAsync("khata");
                await SettleAsync(shell);
                if (shell.Page is not CustomersViewModel khataPage)
                    break;
                var khataBuyer = khataPage.Customers.FirstOrDefault(c => c.Name == DemoKhataCustomer);
                if (khataBuyer is null)
                    break;
                khataPage.Range.Set(null, null);
                khataPage.Selected = khataBuyer;
                for (int attempt = 0; attempt < 40 && khataPage.Statement is null; attempt++)
                    await Task.Delay(50);
                await SettleAsync(shell);
                if (key == "khata-statement")
                {
                    await ScrollToEndAsync(s => Descendants<TextBlock>(s).Any(t => t.Text.StartsWith("MAIN-RC", StringComparison.Ordinal))
                        && !Descendants<TextBlock>(s).Any(t => t.Text == "UDHAAR TO COLLECT"));
                }
                else if (key == "khata-unpaid") khataPage.IsBillsTab = true;
                else if (key == "khata-pay-bills")
                {
                    // Collecting against the account's bills: the last one ticked and 500 more than
                    // its due typed in.
                    var dialog = new PartyPaymentDialogViewModel(api, PartyTypeDto.Customer, khataBuyer.Id,
                        khataBuyer.Name, khataBuyer.Balance, shell.Session.Counter.Id, PaymentPurposeDto.Settlement, 0m, shell.Store);
                    await dialog.LoadAsync();
                    if (dialog.Bills.Count > 0)
                    {
                        dialog.Bills[^1].Chosen = true;
                        dialog.Amount = Parse.Money(dialog.Bills[^1].Bill.Due + 500m);
                    }
                    shell.Dialog = dialog;
                }
                else if (key == "khata-statement-print")
                    shell.Dialog = new StatementPrintDialogViewModel(shell.Store.Statements ?? StatementSettingsDto.Default,
                        khataBuyer.Name, khataPage.Range.Text, true) { IsPerBill = true, Items = true };
                break;
            // A sale put on khata opened in Sales: the first of the recent credit sales whose detail
            // has a khata record, scrolled to its settlement.
            case "sale-detail-khata":
                await shell.NavigateAsync("sales");
                await SettleAsync(shell);
                if (shell.Page is SalesViewModel sales)
                {
                    foreach (var khataSale in sales.Rows.Where(r => r.Sale.OnAccountAmount > 0).Take(6))
                    {
                        // The row doesn't carry the khata record; the sale's detail does.
                        if ((await api.SaleAsync(khataSale.Id)).Khata is null)
                            continue;
                        await sales.OpenCommand.ExecuteAsync(khataSale);
                        await SettleAsync(shell);
                        await ScrollToEndAsync(s => Descendants<TextBlock>(s).Any(t => t.Text == "Khata settled by"));
                        break;
                    }
                }
                break;
            // A cash transfer large enough to need the supervisor, with the gate switched on when the
            // store has no threshold set.
            case "cash-approval":
                await shell.NavigateAsync("expenses");
                await SettleAsync(shell);
                var transferStore = shell.Store.Cash?.TransferApprovalFrom is not null
                    ? shell.Store
                    : shell.Store with { Cash = new CashSettingsDto(null, true, true, 0, 50000m) };
                shell.Dialog = new CashTransferDialogViewModel(api, shell.Session.Counter.Id, transferStore, null, false) { Amount = "60,000", Reference = "Deposit slip 4431" };
                break;
            default:
                return false;
        }

        return true;
    }
}
