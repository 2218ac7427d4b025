using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace PriveLio.Contracts.V1;

/// <summary>The late-collection charge setting: the rule and its parameters. Off by default.</summary>
/// <param name="On">Whether the app raises the charges on its own. Off raises none.</param>
/// <param name="AfterDays">The grace -- how long an overdue bill is left before a first charge.</param>
/// <param name="Kind">Fixed or percent of what is overdue -- one of <c>fixed</c>, <c>percent</c>.</param>
/// <param name="Value">The amount: a rupee figure, or a percent.</param>
/// <param name="EveryDays">How long after the last charge before the next one.</param>
/// <param name="CapPerBill">Stop charging a bill once charges reach this; null for no cap.</param>
/// <param name="Version">The version; the save sends it back.</param>
public sealed record LateChargeSettingsDto(bool On, int AfterDays, string Kind, decimal Value, int EveryDays,
    decimal? CapPerBill, int Version)
{
    /// <summary>A rupee figure.</summary>
    public const string Fixed = "fixed";

    /// <summary>A percent of what is overdue.</summary>
    public const string Percent = "percent";

    /// <summary>The charge kinds, order preserved.</summary>
    public static readonly IReadOnlyList<string> Kinds = [Fixed, Percent];

    /// <summary>The most a grace window can run -- a safety cap.</summary>
    public const int AfterDaysMax = 365;

    /// <summary>The fewest days between two charges.</summary>
    public const int EveryDaysMin = 7;

    /// <summary>The most days between two charges.</summary>
    public const int EveryDaysMax = 365;

    /// <summary>The most the value can be set to.</summary>
    public const decimal ValueMax = 1000000m;

    /// <summary>The default setting: nothing raised, with a parameter set ready to switch on.</summary>
    public static LateChargeSettingsDto Default { get; } = new(On: false, AfterDays: 30, Kind: Percent,
        Value: 0m, EveryDays: 30, CapPerBill: null, Version: 0);

    /// <summary>The rule in plain words -- "2% of what is overdue, once a bill is 30 days overdue, at most once a
    /// month (30 days), at most Rs 500 a bill in all".</summary>
    public string Words
    {
        get
        {
            var amount = Kind == Fixed
                ? "Rs " + Value.ToString("#,##0.##", CultureInfo.InvariantCulture) + " a bill"
                : Value.ToString("0.##", CultureInfo.InvariantCulture) + "% of what is overdue";
            var gap = EveryDays == 30 ? "at most once a month (30 days)" : $"at most once in {EveryDays} days";
            var cap = CapPerBill is { } c ? ", at most Rs " + c.ToString("#,##0.##", CultureInfo.InvariantCulture) + " a bill in all" : string.Empty;
            return $"{amount}, once a bill is {AfterDays} {(AfterDays == 1 ? "day" : "days")} overdue, {gap}{cap}";
        }
    }
}
