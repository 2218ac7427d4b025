namespace PriveLio.Contracts.V1;

/// <summary>
/// Body for saving bill-number settings. It carries the version the client
/// expects to replace and no preview rows.
/// </summary>
public sealed record SaveBillNumberSettingsRequest(
    string BillPattern,
    string ReturnPattern,
    int Digits,
    string Scope,
    string Restart,
    int ExpectedVersion
);
