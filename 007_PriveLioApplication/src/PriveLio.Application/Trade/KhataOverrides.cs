namespace PriveLio.Application.Trade;

/// <summary>
/// How an over-limit sale was carried: warned, or approved.
/// </summary>
public static class KhataOverrides
{
    public const string Warned = "warned";
    public const string Approved = "approved";
}
