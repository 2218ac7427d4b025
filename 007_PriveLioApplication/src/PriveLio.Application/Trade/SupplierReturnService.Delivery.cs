using System;
using System.Collections.Generic;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    // One delivery behind a return line: the receipt's number, business date, posting time and
    // supplier invoice, with its lines' summed net amount, paid quantity (qty × factor) and base
    // quantity, and the receipt line ids in line order.
    private sealed record Delivery(Guid ReceiptId, string Number, DateOnly Date, DateTime PostedAtUtc,
        string? InvoiceNo, decimal Net, decimal PaidBase, decimal BaseQty, IReadOnlyList<Guid> LineIds);
}
