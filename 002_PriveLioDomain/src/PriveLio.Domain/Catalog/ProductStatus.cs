/*
 * Product status, active or discontinued, numbered from 1.
 */
namespace PriveLio.Domain.Catalog;

public enum ProductStatus
{
    Active = 1,
    Discontinued = 2,
}
