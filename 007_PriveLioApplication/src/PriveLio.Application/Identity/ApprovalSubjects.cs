using System.Globalization;
using System.Text;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Identity;

/// <summary>
/// Deterministic digests of an approved operation. Every approval is bound to the exact bytes
/// it authorized: an approval for "remove this line" cannot be replayed against a sale that
/// has since been edited, so no valid approval can ever approve anything but what was asked.
/// One builder per operation keeps the gated server path and the offline-prevalidated path
/// computing the same digest from the same inputs.
/// </summary>
public static class ApprovalSubjects
{
    public static string Sale(Guid? customerId, PriceTierDto? tier, IReadOnlyList<SaleLineInput> lines)
        => Hash(new StringBuilder("sale|")
            .Append(customerId).Append('|').Append(tier).Append('|')
            .AppendJoin(';', (lines ?? Array.Empty<SaleLineInput>()).Select(l =>
                $"{l.ProductId}:{l.UnitId}:{D(l.Qty)}:{D(l.ManualPrice)}:{D(l.DiscountPercent)}:{D(l.DiscountAmount)}")));

    public static string Return(Guid saleId, TenderDto tender, IReadOnlyList<ReturnLineInput> lines)
        => Hash(new StringBuilder("return|")
            .Append(saleId).Append('|').Append(tender).Append('|')
            .AppendJoin(';', (lines ?? Array.Empty<ReturnLineInput>()).Select(l =>
                $"{l.SaleLineId}:{l.UnitId}:{D(l.Qty)}:{l.RestockState}")));

    public static string ReturnWithoutBill(Guid? customerId, TenderDto tender, IReadOnlyList<ReturnWithoutBillLineInput> lines)
        => Hash(new StringBuilder("return_without_bill|")
            .Append(customerId).Append('|').Append(tender).Append('|')
            .AppendJoin(';', (lines ?? Array.Empty<ReturnWithoutBillLineInput>()).Select(l =>
                $"{l.ProductId}:{l.UnitId}:{D(l.Qty)}:{D(l.UnitPrice)}:{l.RestockState}")));

    public static string Reprint(string documentType, Guid documentId)
        => Hash(new StringBuilder("reprint|").Append(documentType).Append('|').Append(documentId));

    public static string HeldBillDiscard(Guid heldBillId, int version)
        => Hash(new StringBuilder("held_bill_discard|").Append(heldBillId).Append('|')
            .Append(version.ToString(CultureInfo.InvariantCulture)));

    public static string SaleCredit(Guid commandId, Guid customerId, decimal onAccount)
        => Hash(new StringBuilder("sale_credit|").Append(commandId).Append('|')
            .Append(customerId).Append('|').Append(D(onAccount)));

    public static string CashMove(PostCashTransferRequest r)
        => Hash(new StringBuilder("cash_move|").Append(r.CommandId).Append('|').Append(r.Kind).Append('|')
            .Append(D(r.Amount)).Append('|').Append(r.CounterId).Append('|')
            .Append(r.MoneyAccountId).Append('|').Append(r.ToMoneyAccountId));

    public static string SaleExpired(Guid commandId, IEnumerable<Guid> productIds)
        => Hash(new StringBuilder("sale_expired|").Append(commandId).Append('|')
            .AppendJoin(';', productIds.Distinct().Order()));

    public static string SupplierReturn(PostSupplierReturnRequest r)
        => Hash(new StringBuilder("supplier_return|").Append(r.CommandId).Append('|').Append(r.SupplierId).Append('|')
            .AppendJoin(';', (r.Lines ?? Array.Empty<SupplierReturnLineInput>()).Select(l =>
            {
                var s = $"{l.ProductId}:{l.UnitId}:{D(l.Qty)}:{l.State}:{D(l.UnitPrice)}";
                return l.FromLots is { Count: > 0 }
                    ? s + ":lots=" + string.Join(',', l.FromLots.Select(x =>
                        $"{x.ExpiryDate:yyyy-MM-dd}/{x.BatchNo}/{D(x.Qty)}"))
                    : s;
            })));

    public static string BranchTransfer(DispatchBranchTransferRequest r)
        => Hash(new StringBuilder("branch_transfer|").Append(r.CommandId).Append('|')
            .Append(r.ToCloudBranchId).Append('|').Append(r.FromLocationId).Append('|')
            .AppendJoin(';', (r.Lines ?? Array.Empty<BranchTransferLineInput>()).Select(l =>
                $"{l.ProductId}:{l.UnitId}:{D(l.Qty)}")));

    /// <summary>
    /// Name, price and pack are pinned here and only here: an online caller could otherwise
    /// supply one shape for signing and a different one for the handler, and the approval would
    /// vouch for an item that never got written. Normalised exactly as the handler stores them,
    /// so signing never disagrees with the item it authorizes.
    /// </summary>
    public static string QuickAdd(QuickAddItemRequest r)
    {
        var text = new StringBuilder("catalog_quick_add|")
            .Append(r.CommandId).Append('|').Append(r.Barcode?.Trim()).Append('|').Append(r.Name?.Trim()).Append('|')
            .Append(r.UrduName?.Trim()).Append('|').Append(D(r.Price)).Append('|')
            .Append(r.Unit?.Trim().ToLowerInvariant()).Append('|').Append(r.Category?.Trim());
        var pack = r.Pack;
        if (pack is not null)
            text.Append("|pack:").Append(pack.Code?.Trim().ToUpperInvariant()).Append(':').Append(pack.Name?.Trim())
                .Append(':').Append(D(pack.Pieces)).Append(':').Append(D(pack.PiecePrice));
        var stock = r.Stock;
        if (stock is not null)
            text.Append("|stock:").Append(D(stock.Qty)).Append(':').Append(D(stock.UnitCost));
        return Hash(text);
    }

    /// <summary>
    /// Binds a barcode to the exact product unit it is attached to.
    /// </summary>
    public static string QuickAddBarcode(QuickAddBarcodeRequest r)
        => Hash(new StringBuilder("catalog_quick_add_barcode|").Append(r.CommandId).Append('|')
            .Append(r.Barcode?.Trim()).Append('|').Append(r.ProductId).Append('|').Append(r.UnitId));

    private static string D(decimal? value)
        => value?.ToString("0.############", CultureInfo.InvariantCulture) ?? "-";

    private static string Hash(StringBuilder text) => RequestHash.OfText(text.ToString());
}
