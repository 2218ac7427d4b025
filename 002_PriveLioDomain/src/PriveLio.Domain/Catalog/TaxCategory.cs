/*
 * Holds the tax category code for products not yet classified.
 */
namespace PriveLio.Domain.Catalog;

public static class TaxCategories
{
    public const string Unclassified = "unclassified";
}
