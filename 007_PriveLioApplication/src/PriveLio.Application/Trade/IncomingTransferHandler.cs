using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// cloud → branch: goods a sister branch has sent to this branch. Stored so the pharmacist counts them
/// in when they actually arrive (Stock → "From branches"); counting in is the only thing that turns them
/// into stock — this handler never changes stock.
/// </summary>
public sealed class IncomingTransferHandler : IInboundChangeHandler
{
    private readonly IStoreDb db;
    private readonly IClock clock;

    public IncomingTransferHandler(IStoreDb db, IClock clock) { this.db = db; this.clock = clock; }

    public string Kind => "branch_transfer.incoming";

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        var p = CloudChangeService.Read<TransferDispatchedPayload>(change);
        change.Subject  = $"Transfer {p.Number} from {p.FromBranchCode}";
        change.Summary  = $"{p.Lines.Count} item(s), Rs {p.ValueTotal:#,##0.00}";

        // Defensive: a transfer addressed to a different branch of the same tenant must never land here
        // (this inbox is per-branch), but if it ever did, don't materialise it.
        if (p.ToStoreBranchId != cloud.BranchId)
        {
            change.Status = InboundChangeStatus.Rejected;
            change.Detail = "These goods are addressed to another branch.";
            return;
        }

        if (!await db.IncomingTransfers.AnyAsync(t => t.Id == p.Id, ct))
        {
            int lineNo = 0;
            db.IncomingTransfers.Add(new IncomingTransfer
            {
                Id = p.Id, TenantId = cloud.TenantId, BranchId = cloud.BranchId, ChangeId = change.Id,
                Number = p.Number,
                FromStoreBranchId = p.FromStoreBranchId,
                // Fallbacks for a change that lacks the sender's code or name.
                FromBranchCode = p.FromBranchCode ?? "?",
                FromBranchName = p.FromBranchName ?? p.FromBranchCode ?? "?",
                Reason = p.Reason,
                ArrivedAtUtc = clock.UtcNow,
                Status = IncomingTransferStatus.Arrived,
                ValueTotal = p.ValueTotal,
                // The sender's barcode setting and in-store prefix, as facts; null when the change doesn't carry them.
                SenderSharesBarcodeRules = p.SharesBarcodeRules,
                SenderInStorePrefix = p.InStorePrefix is { Length: 2 } s && s.All(char.IsAsciiDigit) ? s : null,
                Lines = p.Lines.Select(l => new IncomingTransferLine
                {
                    Id = l.LineId, IncomingTransferId = p.Id, LineNo = ++lineNo,
                    ProductId = l.ProductId, Sku = l.Sku,
                    Kind = l.Kind, Title = l.Title, Variant = l.Variant, UrduName = l.UrduName,
                    Barcode = l.Barcode, Brand = l.Brand, Category = l.Category, SoldLoose = l.SoldLoose,
                    BaseUnitCode = l.BaseUnitCode, BaseUnitName = l.BaseUnitName,
                    Retail = l.Retail, Wholesale = l.Wholesale,
                    BaseQty = l.BaseQty, Value = l.Value,
                    Factor = l.Qty > 0 ? Math.Round(l.BaseQty / l.Qty, 3) : null,
                    TaxRate = l.TaxRate, PctCode = l.PctCode, ThirdSchedule = l.ThirdSchedule,
                    LotsJson = l.Lots is { Count: > 0 } lots ? System.Text.Json.JsonSerializer.Serialize(lots, ApiJson.Options) : null,
                    UnitCode = string.IsNullOrWhiteSpace(l.UnitCode) ? null : l.UnitCode[..Math.Min(16, l.UnitCode.Length)],
                }).ToList(),
            });
        }

        change.Status = InboundChangeStatus.Waiting;
        change.Detail = "Waiting to be counted in (Stock, From branches).";
    }
}
