using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Sending stock back to the supplier.
/// </summary>
public sealed partial class SupplierReturnService
{
    /// <summary>
    /// How much of `productId` went back from each of `receiptIds`, counting only active
    /// supplier returns.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> ReturnedFromAsync(
        IReadOnlyList<Guid> receiptIds, Guid productId, CancellationToken ct)
    {
        var rows = await _db.SupplierReturns.AsNoTracking()
            .Where(r => r.Status == DocumentStatus.Posted)
            .SelectMany(r => r.Lines)
            .Where(l => l.ProductId == productId
                && l.FromReceiptId != null
                && receiptIds.Contains(l.FromReceiptId.Value))
            .Select(l => new { Receipt = l.FromReceiptId!.Value, l.BaseQty })
            .ToListAsync(ct);

        return rows.GroupBy(x => x.Receipt).ToDictionary(g => g.Key, g => g.Sum(x => x.BaseQty));
    }

    /// <summary>
    /// The delivery a product line is being sent back from: on an active receipt of this
    /// supplier's, and with room for `baseQty` more of it.
    ///
    /// `field` is the client's word for the line ("lines[2]") because every failure is theirs
    /// to fix.
    ///
    /// `inThisReturn` carries what this request has already asked for from the same receipt
    /// and product — the same document can name it twice, and `ReturnedFromAsync` cannot see
    /// the second.
    /// </summary>
    private async Task<Delivery> EnsureBillAsync(
        Actor actor, Supplier supplier, Product product, Guid receiptId, decimal baseQty,
        string field, Dictionary<(Guid Receipt, Guid Product), decimal> inThisReturn,
        CancellationToken ct)
    {
        var receipt = await _db.PurchaseReceipts.AsNoTracking()
            .Where(p => p.Id == receiptId && p.TenantId == actor.TenantId)
            .Select(p => new
            {
                p.Number, p.SupplierId, p.SupplierName, p.Status
            })
            .SingleOrDefaultAsync(ct)
            ?? throw new NotFoundException("Purchase receipt", receiptId);

        if (receipt.SupplierId != supplier.Id)
        {
            throw new DomainException(
                "supplier_return.receipt_other_supplier",
                $"{receipt.Number} is {receipt.SupplierName}'s bill, not {supplier.Name}'s.",
                new Dictionary<string, object?>
                {
                    [$"{field}.fromReceiptId"] =
                        $"{receipt.Number} is {receipt.SupplierName}'s."
                });
        }

        if (receipt.Status != DocumentStatus.Posted)
        {
            throw new DomainException(
                "supplier_return.receipt_voided",
                $"{receipt.Number} was voided: nothing on it can be sent back.",
                new Dictionary<string, object?>
                {
                    [$"{field}.fromReceiptId"] = $"{receipt.Number} was voided."
                });
        }

        var match = (await ListEligibleDeliveriesAsync(actor, supplier.Id, product.Id,
                receiptId, 1, ct))
            .SingleOrDefault();
        if (match is null)
        {
            throw new DomainException(
                "supplier_return.not_on_receipt",
                $"'{product.DisplayName}' is not on {receipt.Number}.",
                new Dictionary<string, object?>
                {
                    [$"{field}.fromReceiptId"] =
                        $"'{product.DisplayName}' is not on {receipt.Number}.",
                    ["productId"] = product.Id
                });
        }

        var key = (receiptId, product.Id);
        decimal already =
            (await ReturnedFromAsync(new[] { receiptId }, product.Id, ct))
                .GetValueOrDefault(receiptId)
            + inThisReturn.GetValueOrDefault(key);

        if (already + baseQty > match.BaseQty)
        {
            decimal remaining = Math.Max(0m, match.BaseQty - already);
            throw new DomainException(
                "supplier_return.exceeds_receipt",
                $"{receipt.Number} brought in {Qty.Format(match.BaseQty)} of " +
                $"'{product.DisplayName}'" +
                (already > 0 ? $" and {Qty.Format(already)} of it went back already" : "") +
                $": at most {Qty.Format(remaining)} can go back from it.",
                new Dictionary<string, object?>
                {
                    [$"{field}.qty"] = $"At most {Qty.Format(remaining)} from {receipt.Number}.",
                    ["remaining"] = remaining,
                    ["productId"] = product.Id
                });
        }

        inThisReturn[key] = inThisReturn.GetValueOrDefault(key) + baseQty;

        return match;
    }
}
