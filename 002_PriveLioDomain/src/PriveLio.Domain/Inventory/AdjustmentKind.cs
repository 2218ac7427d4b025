/*
 * Kinds of stock adjustment, numbered 1 to 5.
 */
namespace PriveLio.Domain.Inventory;

public enum AdjustmentKind
{
    Opening = 1,
    Increase = 2,
    Decrease = 3,
    MarkDamaged = 4,
    OpeningCorrection = 5,
}
