using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One row of a picker: an optional id and the label shown for it.</summary>
public sealed record IdOption(Guid? Id, string Label);

/// <summary>
/// A date range for a report, typed in <b>dd-mm-yyyy</b>.
/// </summary>
public sealed partial class DateRange : ObservableObject
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(From), nameof(Problem), nameof(Text))]
    private string _fromText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(To), nameof(Problem), nameof(Text))]
    private string _toText = string.Empty;

    /// <summary>The start of the range, or <c>null</c> for “from the beginning”.</summary>
    public DateOnly? From => Parse.Date(FromText);

    /// <summary>The end of the range, or <c>null</c> for “to today”.</summary>
    public DateOnly? To => Parse.Date(ToText);

    /// <summary>What is wrong with the range as typed (one line), or <c>null</c>. A blank field is not a problem.</summary>
    public string? Problem
    {
        get
        {
            if (FromText.Trim().Length > 0 && From is null) return "Type the start date as dd-mm-yyyy, e.g. 01-09-2026.";
            if (ToText.Trim().Length > 0 && To is null) return "Type the end date as dd-mm-yyyy, e.g. 30-09-2026.";
            return From is not { } a || To is not { } b || b >= a ? null : "The end date is before the start date.";
        }
    }

    /// <summary>The range as the report document words it.</summary>
    public string? Text => ReportDocs.Range(From, To);

    /// <summary>Puts the range somewhere, in the shop's dd-mm-yyyy.</summary>
    public void Set(DateOnly? from, DateOnly? to)
    {
        FromText = from?.ToString("dd-MM-yyyy", Invariant) ?? string.Empty;
        ToText = to?.ToString("dd-MM-yyyy", Invariant) ?? string.Empty;
    }

    /// <summary>The named ranges (<c>today</c> … <c>year</c>); an unknown one clears the range.</summary>
    public void Apply(string preset, DateOnly today)
    {
        var (from, to) = Resolve(preset, today);
        Set(from, to);
    }

    /// <summary>A named range. <c>year</c> is the shop's financial year (July to June).</summary>
    public static (DateOnly? From, DateOnly? To) Resolve(string preset, DateOnly today)
    {
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        switch (preset)
        {
            case "today": return (today, today);
            case "yesterday": return (today.AddDays(-1), today.AddDays(-1));
            case "week": return (today.AddDays(-6), today);
            case "month": return (monthStart, today);
            case "last-month": return (monthStart.AddMonths(-1), monthStart.AddDays(-1));
            case "year":
                var yearStart = today.Month >= 7 ? today.Year : today.Year - 1;
                return (new DateOnly(yearStart, 7, 1), today);
        }
        return default;
    }
}

/// <summary>
/// Paging for a screen’s rows.
/// </summary>
public sealed partial class Pager(int pageSize = 50) : ObservableObject
{
    /// <summary>How many rows one page holds.</summary>
    public int PageSize { get; } = pageSize;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPrevious), nameof(CanNext), nameof(Text), nameof(Pages), nameof(HasMore))]
    private int _page = 1;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPrevious), nameof(CanNext), nameof(Text), nameof(Pages), nameof(HasMore))]
    private int _total;

    /// <summary>How many pages the rows span — at least one, so an empty range still shows page 1.</summary>
    public int Pages => Math.Max(1, (Total + PageSize - 1) / PageSize);

    /// <summary>Whether there is a page before this one.</summary>
    public bool CanPrevious => Page > 1;

    /// <summary>Whether there is a page after this one.</summary>
    public bool CanNext => Page < Pages;

    /// <summary>Whether there is more than one page to turn.</summary>
    public bool HasMore => Pages > 1;

    /// <summary>“1–100 of 423”, empty when there are no rows.</summary>
    public string? Text => Total == 0 ? string.Empty : $"{(Page - 1) * PageSize + 1:#,0}–{Math.Min(Total, Page * PageSize):#,0} of {Total:#,0}";

    /// <summary>Records what the last run said.</summary>
    public void Update(int page, int total) { Page = page; Total = total; }
}
