namespace PriveLio.Application.Settings;

/// <summary>The cash rounding a receipt may use: none, or to the nearest 1, 5 or 10 rupees.</summary>
public static class CashRounding
{
    public static bool IsValid(string value) => value is "none" or "1" or "5" or "10";
}
