/*
 * Lists the built-in expense categories with their codes, names and account codes, and builds
 * codes for custom categories.
 */
using System.Collections.Generic;

namespace PriveLio.Domain.Accounting;

public static class ExpenseCategories
{
    public const string Other = "other";

    public const string GroupCode = "6000";

    public const int MaxCustom = 99;

    public const string GatewayFees = "gateway_fees";

    /// <summary>
    /// Pads n to two digits: 7 gives custom_07 and 42 gives custom_42, while 100 or more gives
    /// three digits.
    /// </summary>
    public static string CustomCode(int n) => $"custom_{n:D2}";

    public static readonly IReadOnlyList<(string Code, string Name, string AccountCode)> All =
    [
        ("rent", "Rent", "6100"),
        ("salaries", "Salaries and wages", "6200"),
        ("utilities", "Electricity, gas and internet", "6300"),
        ("transport", "Transport and delivery", "6400"),
        ("repairs", "Repairs and maintenance", "6500"),
        ("bank_charges", "Bank charges", "6600"),
        ("gateway_fees", "Online payment gateway fees", "6700"),
        (Other, "Other expenses (tea, cleaning and the like)", GroupCode),
    ];
}
