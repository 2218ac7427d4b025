/*
 * Two fiscal routes, numbered 1 and 2, so 0 names neither.
 */
namespace PriveLio.Domain.Fiscal;

public enum FiscalRoute
{
    FbrPos = 1,
    DigitalInvoicing = 2,
}
