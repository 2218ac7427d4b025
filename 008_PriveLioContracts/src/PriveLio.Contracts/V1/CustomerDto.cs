using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record CustomerDto(
    Guid Id,
    string Name,
    string? Phone,
    string? Address,
    string? Kind,
    PriceTierDto PriceTier,
    decimal? CreditLimit,
    decimal Balance,
    bool IsActive,
    int Version,
    decimal Advance = 0m,
    Guid? PriceListId = null,
    string? PriceListName = null,
    string? Code = null,
    string? Cnic = null,
    int? CreditDays = null,
    string? Notes = null,
    Guid? GroupId = null,
    string? GroupName = null,
    decimal? EffectiveCreditLimit = null,
    string? CreditLimitFrom = null,
    int? EffectiveCreditDays = null,
    string? CreditDaysFrom = null,
    // NoSms — opts this customer out of automated messages.
    // Defaults false so callers that don't send the property keep messages on.
    bool NoSms = false)
{
    // Which level a value applies from, carried as strings.
    public const string FromOwn = "own";
    public const string FromGroup = "group";
    public const string FromNone = "none";

    // The resolved value to show as "Credit: X" — the effective (own else
    // group) figure when a source was sent, else the raw own value.
    [JsonIgnore]
    public decimal? LimitInForce => CreditLimitFrom != null ? EffectiveCreditLimit : CreditLimit;

    [JsonIgnore]
    public int? DaysInForce => CreditDaysFrom != null ? EffectiveCreditDays : CreditDays;
}
