namespace PriveLio.Domain.Scales;

public static class BillingScaleRecordStatus
{
    public const string Pending = "pending";
    public const string Posted = "posted";
    public const string Review = "review";
    public const string Kept = "kept";
    public const string Dismissed = "dismissed";
}

/// <summary>How the scale priced a sale line (<see cref="BillingScaleRecord.WeighMode"/>): 0 is by weight.</summary>
public static class BillingWeighMode
{
    public const int Weight = 0;
}
