namespace PriveLio.Contracts.V1;

/// <summary>
/// The kinds of stock adjustment.
/// </summary>
public enum AdjustmentKindDto
{
    /// <summary>Opening records opening stock.</summary>
    Opening = 1,

    /// <summary>Increase adds stock.</summary>
    Increase = 2,

    /// <summary>Decrease removes stock.</summary>
    Decrease = 3,

    /// <summary>MarkDamaged records stock as damaged.</summary>
    MarkDamaged = 4,

    /// <summary>OpeningCorrection corrects an opening balance.</summary>
    OpeningCorrection = 5,
}

/// <summary>
/// The kinds of data that can be imported.
/// </summary>
public enum ImportKindDto
{
    /// <summary>Products is an import of products.</summary>
    Products = 1,

    /// <summary>Customers is an import of customers.</summary>
    Customers = 2,

    /// <summary>Suppliers is an import of suppliers.</summary>
    Suppliers = 3,

    /// <summary>OpeningStock is an import of opening stock.</summary>
    OpeningStock = 4,
}

/// <summary>
/// The price tier a sale is priced at.
/// </summary>
public enum PriceTierDto
{
    /// <summary>Retail is the default price tier for sales.</summary>
    Retail = 1,

    /// <summary>Wholesale is the alternative price tier for sales.</summary>
    Wholesale = 2,
}

/// <summary>
/// Whether a product is a stocked good or a non-stock product such as a service or a fee.
/// </summary>
public enum ProductKindDto
{
    /// <summary>Goods is a physical product the shop stocks and has on hand in a bin.</summary>
    Goods = 1,

    /// <summary>
    /// NonStock is a product with no on-hand quantity, such as a service or a fee.
    /// </summary>
    NonStock = 2,
}

/// <summary>
/// The state a unit of stock is in.
/// </summary>
public enum StockStateDto
{
    /// <summary>Sellable is stock that can be sold.</summary>
    Sellable = 1,

    /// <summary>Damaged is stock that is damaged.</summary>
    Damaged = 2,

    /// <summary>Quarantined is stock held back from sale.</summary>
    Quarantined = 3,
}
