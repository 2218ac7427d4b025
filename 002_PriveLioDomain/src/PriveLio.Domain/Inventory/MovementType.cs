/*
 * Types of stock movement with explicit numbers. Numbers 14 to 16 and 20 are skipped, so a new
 * member needs a number not already listed here.
 */
namespace PriveLio.Domain.Inventory;

public enum MovementType
{
    OpeningBalance = 1,
    PurchaseReceipt = 2,
    Sale = 3,
    CustomerReturn = 4,
    SupplierReturn = 5,
    Adjustment = 6,
    CountAdjustment = 7,
    TransferOut = 8,
    TransferIn = 9,
    KitAssembly = 10,
    KitDisassembly = 11,
    UnitConversion = 12,
    StateChange = 13,
    SaleVoid = 17,
    PurchaseVoid = 18,
    AdjustmentVoid = 19,
    LaterCharge = 21,
    LaterChargeVoid = 22,
    OpeningCorrection = 23,
    SupplierReturnVoid = 24,
}
