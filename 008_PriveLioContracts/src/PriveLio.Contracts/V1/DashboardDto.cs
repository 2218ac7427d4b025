/*
 * Immutable record that gathers one whole dashboard snapshot for a business date into a single
 * response.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// CanSeeSales and CanSeeProfit are plain flags, so this record does not hide or empty any other
/// field based on them.
/// </summary>
public sealed record DashboardDto(
    DateOnly BusinessDate,
    bool CanSeeSales,
    bool CanSeeProfit,
    DashboardDayDto Today,
    DashboardDayDto Yesterday,
    DashboardPeriodDto Month,
    IReadOnlyList<DashboardPointDto> Series,
    IReadOnlyList<DashboardTenderDto> Tenders,
    IReadOnlyList<DashboardTitleDto> TopTitles,
    IReadOnlyList<DashboardAlertDto> Attention,
    DashboardMoneyDto Money,
    IReadOnlyList<DashboardStepDto> Checklist,
    IReadOnlyList<DashboardActivityDto> Activity);
