/*
 * A cash shift at one counter of a branch on a business date, opened with a float and starting
 * Open, with nullable close fields for counted and expected cash, variance, denominations JSON,
 * notes and who closed it.
 */
namespace PriveLio.Domain.Operations;

public sealed class Shift
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? ClosedBy { get; set; }
    public decimal? CountedCash { get; set; }
    public Guid CounterId { get; set; }
    public decimal? ExpectedCash { get; set; }
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime OpenedAtUtc { get; set; }
    public decimal OpeningFloat { get; set; }
    public Guid StaffId { get; set; }
    public ShiftStatus Status { get; set; } = ShiftStatus.Open;
    public string? DenominationsJson { get; set; }
    public decimal? Variance { get; set; }
}
