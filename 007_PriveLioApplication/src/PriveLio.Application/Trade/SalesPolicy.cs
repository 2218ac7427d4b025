/*
 * Holds one mutable sales setting, a default reservation length initialised to 14.
 */
namespace PriveLio.Application.Trade;

public sealed class SalesPolicy
{
    public int DefaultReservationDays { get; set; } = 14;
}
