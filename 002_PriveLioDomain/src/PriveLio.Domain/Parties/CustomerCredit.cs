namespace PriveLio.Domain.Parties;

/// <summary>The credit limit and days in force for a customer: its own, else its group's.</summary>
public sealed record CustomerCredit(decimal? Limit, CreditSource LimitFrom, int? Days, CreditSource DaysFrom)
{
    public static CustomerCredit Of(Customer customer, CustomerGroup? group)
    {
        var (limit, limitFrom) = customer.CreditLimit is { } own ? (own, CreditSource.Own)
            : group?.CreditLimit is { } shared ? (shared, CreditSource.Group) : ((decimal?)null, CreditSource.None);
        var (days, daysFrom) = customer.CreditDays is { } ownDays ? (ownDays, CreditSource.Own)
            : group?.CreditDays is { } sharedDays ? (sharedDays, CreditSource.Group) : ((int?)null, CreditSource.None);
        return new CustomerCredit(limit, limitFrom, days, daysFrom);
    }
}
