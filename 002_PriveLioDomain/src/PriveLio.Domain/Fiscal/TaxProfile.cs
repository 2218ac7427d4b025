/*
 * A tenant's fiscal settings: mode, route, connection and environment choices, seller registration
 * details, POS id, and switches for outage queuing and POS fees, with a version starting at 1 and
 * an update stamp.
 */
namespace PriveLio.Domain.Fiscal;

public sealed class TaxProfile
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? DefaultPctCode { get; set; }
    public DateOnly? EffectiveFrom { get; set; }
    /// <summary>
    /// New profiles start with MockBehaviour.Accept, not whatever the enum's zero value is.
    /// </summary>
    public MockBehaviour MockBehaviour { get; set; } = MockBehaviour.Accept;
    public FiscalMode Mode { get; set; }
    public string? Ntn { get; set; }
    public bool OutageQueueAllowed { get; set; }
    public bool PosFeeEnabled { get; set; }
    public string? PosId { get; set; }
    public PralConnection PralConnection { get; set; }
    public PralEnvironment PralEnvironment { get; set; }
    public string? RegisteredAddress { get; set; }
    public string? RegisteredName { get; set; }
    public FiscalRoute Route { get; set; }
    public string? Strn { get; set; }
    public string? TokenProtected { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid? UpdatedBy { get; set; }
    public int Version { get; set; } = 1;
}
