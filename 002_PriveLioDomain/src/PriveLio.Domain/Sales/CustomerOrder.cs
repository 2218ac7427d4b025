/*
 * Holds a customer order header with its lines and an optional reservation end date.
 * ReservationsHold reports whether reserved stock still counts on a given day. It returns false
 * when ReserveUntil is null, and true up to and including the ReserveUntil day itself but not the
 * day after. Status starts Open and Version starts at 1.
 */
namespace PriveLio.Domain.Sales;

public sealed class CustomerOrder
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid CommandId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public List<CustomerOrderLine> Lines { get; set; } = [];
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public bool PricesIncludeTax { get; set; }
    public DateOnly? ReserveUntil { get; set; }
    public Guid StaffId { get; set; }
    public OrderStatus Status { get; set; } = OrderStatus.Open;
    public int Version { get; set; } = 1;

    /// <summary>Whether the order still holds its reserved stock on <paramref name="today"/>.</summary>
    public bool ReservationsHold(DateOnly today) => ReserveUntil is { } until && until >= today;
}
