using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

internal static class ReturnFlow
{
    /// <summary>Opens the return form for a sale. Returns whatever it posted.</summary>
    public static async Task<ReturnDto?> RunAsync(ShellViewModel shell, StoreApi api, Session session, ReceiptPrinter printer, TerminalSettings settings, SaleDto sale)
    {
        List<ReturnRow> rows = [];
        var loaded = await shell.RunAsync(async () =>
        {
            foreach (var line in sale.Lines.Where(l => l.ReturnableBaseQty > 0m))
            {
                var product = await api.ProductAsync(line.ProductId);
                rows.Add(new ReturnRow(line, product.Units));
            }
        });
        if (!loaded) return null;

        // Every line on this bill has already been returned: there is nothing left to carry across, and
        // opening the form to say so (with "0 of 0 with stock to take back") buys nothing.
        if (rows.Count == 0)
        {
            shell.Notify($"Everything on {sale.Number} has already been returned.", ToastKind.Info);
            return null;
        }

        // Someone without "sale.return" needs a manager's approval for the return before it can be posted.
        Func<PostReturnRequest, Task<Guid?>>? approve = session.Can("sale.return") ? null : async request =>
        (await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(
            "return", ["sale.return"], Guid.Empty, string.Empty, null, request),
            $"A return of {request.Lines.Count} {(request.Lines.Count == 1 ? "item" : "items")} against {sale.Number}, refunded by {Fmt.Tender(request.RefundTender)}"))?.Id;
        var dialog = new ReturnDialogViewModel(api, sale, rows, session.Counter.Id, approve, session.Store);
        if (!await shell.ShowDialogAsync(dialog) || dialog.Posted is not { } posted) return null;

        shell.Notify($"{posted.Number}: refunded Rs {posted.Total:#,##0.00} ({Fmt.Tender(posted.RefundTender)}).", ToastKind.Success);
        if (session.Receipt.AutoPrint && settings.HasPrinter)
            await shell.RunAsync(() => printer.PrintReturnAsync(posted));
        return posted;
    }
}
