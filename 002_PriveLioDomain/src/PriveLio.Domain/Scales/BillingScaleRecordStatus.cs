namespace PriveLio.Domain.Scales;

public static class BillingScaleRecordStatus
{
    public const string Pending = "pending";
    public const string Posted = "posted";
    public const string Review = "review";
    public const string Kept = "kept";
    public const string Dismissed = "dismissed";
}
