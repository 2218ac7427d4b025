namespace PriveLio.Contracts.V1;

/// <summary>Sequential bill-number settings.</summary>
public sealed record BillNumberSettingsDto(
    string BillPattern,
    string ReturnPattern,
    int Digits,
    string Scope,
    string Restart,
    int Version,
    IReadOnlyList<NextBillNumberDto>? Next = null
)
{
    public static BillNumberSettingsDto Default { get; } = new(
        "{branch}-{counter}-S{seq}", "{branch}-{counter}-R{seq}", 6, "counter", "never", 0);
}

/// <summary>A preview of the next bill numbers one counter would receive.</summary>
public sealed record NextBillNumberDto(
    Guid CounterId,
    string CounterCode,
    string CounterName,
    string Bill,
    string Return
);
