namespace PriveLio.Contracts.V1;

/// <summary>
/// The states a held bill can be in.
/// </summary>
public static class HeldBillStatuses
{
    /// <summary>Open is a bill that is still held.</summary>
    public const string Open = "open";

    /// <summary>Sold is a bill that was completed as a sale.</summary>
    public const string Sold = "sold";

    /// <summary>Ordered is a bill that was turned into an order.</summary>
    public const string Ordered = "ordered";

    /// <summary>Discarded is a bill that was thrown away.</summary>
    public const string Discarded = "discarded";
}

/// <summary>
/// Why a held bill was discarded.
/// </summary>
public static class HeldBillDiscards
{
    /// <summary>ByHand is a bill discarded by hand.</summary>
    public const string ByHand = "by_hand";

    /// <summary>ClearedAtTill is a bill cleared at the till.</summary>
    public const string ClearedAtTill = "cleared_at_till";

    /// <summary>Automatic is a bill discarded automatically.</summary>
    public const string Automatic = "automatic";
}
