/*
 * Records a parked checkout order as plain settable data: its lines as JSON text with a count and
 * optional value, who held it and when, a claim by another counter and staff member, and how it
 * ended, either as a sale or as a discard. The class holds no logic, so nothing here keeps Status
 * in step with those fields.
 */
using PriveLio.Domain.Catalog;

namespace PriveLio.Domain.Sales;

/// <summary>An order parked on the checkout stand until the buyer comes back.</summary>
public sealed class HeldBill
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid CounterId { get; set; }
    public string? Note { get; set; }
    public Guid? CustomerId { get; set; }
    public PriceTier? PriceTier { get; set; }

    public string Status { get; set; } = "open";

    public string CustomerName { get; set; } = string.Empty;

    /// <summary>The buyer, by the name and phone they were held under; <c>null</c> for a walk-in.</summary>
    public string? BuyerName { get; set; }

    public string? BuyerPhone { get; set; }
    /// <summary>
    /// The default is an empty JSON array, so a new bill parses to no lines rather than failing on
    /// empty text.
    /// </summary>
    public string LinesJson { get; set; } = "[]";
    /// <summary>
    /// Not computed from LinesJson, so any change to the lines must update this and Value too.
    /// </summary>
    public int LineCount { get; set; }
    /// <summary>
    /// Null means no value was recorded, which is distinct from a zero total.
    /// </summary>
    public decimal? Value { get; set; }
    public Guid HeldByStaffId { get; set; }
    public string HeldByName { get; set; } = string.Empty;

    public int Version { get; set; } = 1;

    public DateTime FirstHeldAtUtc { get; set; }
    public DateTime HeldAtUtc { get; set; }
    public bool HeldOffline { get; set; }

    public DateTime? HandedOverAtUtc { get; set; }

    public Guid? ClaimCounterId { get; set; }

    public Guid? ClaimStaffId { get; set; }

    /// <summary>Who is holding it, by name.</summary>
    public string? ClaimStaffName { get; set; }

    public DateTime? ClaimedAtUtc { get; set; }

    public DateTime? ClaimSeenAtUtc { get; set; }

    public string? ApprovedByName { get; set; }

    public Guid? SaleId { get; set; }

    public string? SaleNumber { get; set; }

    public DateTime? ClosedAtUtc { get; set; }

    public DateOnly? DiscardedOn { get; set; }

    public Guid? DiscardedByStaffId { get; set; }

    public string? DiscardedByName { get; set; }

    public string? DiscardReason { get; set; }

    public string? DiscardHow { get; set; }
}
