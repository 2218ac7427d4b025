namespace PriveLio.Contracts.V1;

/// <summary>Why a sale did not happen -- the reasons the missed-sale report logs.</summary>
public static class MissedSaleReasons
{
    /// <summary>We had the item and ran out.</summary>
    public const string OutOfStock = "out_of_stock";

    /// <summary>We do not stock it -- someone asked for something we never carried, a signal about what to
    /// stock.</summary>
    public const string NotStocked = "not_stocked";

    /// <summary>The price stopped them.</summary>
    public const string Price = "price";

    /// <summary>The three reasons, in this order.</summary>
    public static readonly IReadOnlyList<string> All = [OutOfStock, NotStocked, Price];
}
