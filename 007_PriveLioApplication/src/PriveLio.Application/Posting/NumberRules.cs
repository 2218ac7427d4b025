/*
 * Per-store numbering rules for sales bills and returns and for purchase-side documents: each
 * record has fixed defaults, an Of factory that normalizes raw store settings, and PatternFor to
 * pick a pattern by document type.
 */
namespace PriveLio.Application.Posting;

/// <summary>
/// Store bill/return id patterns (roadmap 04).
/// </summary>
public sealed record BillNumberRules(
    string BillPattern, string ReturnPattern, int Digits, string Scope, string Restart)
{
    /// <summary>
    /// Fallback values that Of uses whenever a setting is missing or not recognized.
    /// </summary>
    public static BillNumberRules Default { get; } =
        new("{branch}-{counter}-S{seq}", "{branch}-{counter}-R{seq}", 6, "counter", "never");

    /// <summary>
    /// A pattern that Canonical rejects (null) falls back to the default; digits are clamped, so 3
    /// becomes 4 and 10 becomes 8; a scope or restart outside the allowed sets becomes "counter" or
    /// "never".
    /// </summary>
    public static BillNumberRules Of(PriveLio.Domain.Store.StoreSettings s) => new(
        Contracts.V1.BillNumberFormat.Canonical(s.BillNumberPattern) ?? Default.BillPattern,
        Contracts.V1.BillNumberFormat.Canonical(s.ReturnNumberPattern) ?? Default.ReturnPattern,
        Math.Clamp(s.BillNumberDigits, 4, 8),
        Contracts.V1.BillNumberFormat.Scopes.Contains(s.BillNumberScope) ? s.BillNumberScope : "counter",
        Contracts.V1.BillNumberFormat.Restarts.Contains(s.BillNumberRestart) ? s.BillNumberRestart : "never");

    /// <summary>
    /// The match is exact, so any other value, null included, gets the bill pattern.
    /// </summary>
    public string PatternFor(string documentType)
        => documentType == "return" ? ReturnPattern : BillPattern;
}

/// <summary>
/// Store purchase/supplier-document id patterns (roadmap 24 / plan 05).
/// </summary>
public sealed record PurchaseNumberRules(
    string PurchasePattern, string ReturnPattern, string PaymentPattern,
    int Digits, string Restart)
{
    public static PurchaseNumberRules Default { get; } =
        new("{branch}-P{seq}", "{branch}-PR{seq}", "{branch}-PV{seq}", 6, "never");

    /// <summary>
    /// Restart is checked against the bill format's restart set, and there is no scope setting.
    /// </summary>
    public static PurchaseNumberRules Of(PriveLio.Domain.Store.StoreSettings s) => new(
        PriveLio.Contracts.V1.PurchaseNumberFormat.Canonical(s.PurchaseNumberPattern) ?? Default.PurchasePattern,
        PriveLio.Contracts.V1.PurchaseNumberFormat.Canonical(s.SupplierReturnNumberPattern) ?? Default.ReturnPattern,
        PriveLio.Contracts.V1.PurchaseNumberFormat.Canonical(s.SupplierPaymentNumberPattern) ?? Default.PaymentPattern,
        Math.Clamp(s.PurchaseNumberDigits, 4, 8),
        Contracts.V1.BillNumberFormat.Restarts.Contains(s.PurchaseNumberRestart) ? s.PurchaseNumberRestart : "never");

    /// <summary>
    /// Unknown or null types fall through to the purchase pattern.
    /// </summary>
    public string PatternFor(string documentType) => documentType switch
    {
        "supplier_return" => ReturnPattern,
        "supplier_payment" => PaymentPattern,
        _ => PurchasePattern,
    };
}
