using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>One daily point of the sales / profit trend chart.</summary>
public sealed record DashboardPointDto(DateOnly Date, decimal NetSales, decimal? Profit);

/// <summary>Sales folded onto one payment method.</summary>
public sealed record DashboardTenderDto(TenderDto Tender, decimal Amount);

/// <summary>A best-selling title for the dashboard.</summary>
public sealed record DashboardTitleDto(Guid ProductId, string Title, decimal Qty, decimal Revenue);

/// <summary>One item of the dashboard's "what needs attention" panel.</summary>
public sealed record DashboardAlertDto(
    string Key,
    string Icon,
    string Tone,
    string Text,
    int Count,
    string Link);

/// <summary>One cash / bank account and its balance.</summary>
public sealed record DashboardAccountDto(string Code, string Name, decimal Balance);

/// <summary>Where the accounts stand — and what customers owe and what is owed to suppliers.</summary>
public sealed record DashboardMoneyDto(
    IReadOnlyList<DashboardAccountDto> Accounts,
    decimal CustomersOwe,
    decimal OwedToSuppliers);

/// <summary>One step of the first-run setup checklist on the dashboard.</summary>
public sealed record DashboardStepDto(
    string Key,
    string Label,
    string Hint,
    bool Done,
    string Link,
    bool Optional = false);
