using System;

namespace PriveLio.Contracts.V1;

/// <summary>Сводка за один день.</summary>
public sealed record DashboardDayDto(
    DateOnly Date,
    decimal NetSales,
    int Bills,
    decimal? AverageBill,
    decimal Returns,
    decimal? Profit);

/// <summary>Сводка за произвольный период.</summary>
public sealed record DashboardPeriodDto(
    DateOnly From,
    DateOnly To,
    decimal NetSales,
    int Bills,
    decimal? Profit);
