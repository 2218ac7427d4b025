/*
 * Declares an immutable request record holding three pattern strings, a digit count, a restart
 * string and an expected version.
 */
namespace PriveLio.Contracts.V1;

public sealed record SavePurchaseNumberSettingsRequest(
    string PurchasePattern,
    string ReturnPattern,
    string PaymentPattern,
    int Digits,
    string Restart,
    int ExpectedVersion);
