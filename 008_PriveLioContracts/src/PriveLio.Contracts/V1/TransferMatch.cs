namespace PriveLio.Contracts.V1;

/// <summary>
/// How an incoming item was matched to a product.
/// </summary>
public static class TransferMatch
{
    /// <summary>SameItem is an item matched as the same item.</summary>
    public const string SameItem = "same_item";

    /// <summary>Mapped is an item matched through a mapping.</summary>
    public const string Mapped = "mapped";

    /// <summary>Barcode is an item matched by its barcode.</summary>
    public const string Barcode = "barcode";

    /// <summary>New is an item taken in as a new product.</summary>
    public const string New = "new";

    /// <summary>Choose is an item whose match is left to the user to choose.</summary>
    public const string Choose = "choose";
}
