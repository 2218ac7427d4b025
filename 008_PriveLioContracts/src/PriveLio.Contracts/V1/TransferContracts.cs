namespace PriveLio.Contracts.V1;

/// <summary>The transfer settings (AGT-097): whether sending a transfer must be
/// approved first, how a receipt counted short is handled, whether stock may
/// run below zero, and the optimistic version.</summary>
public sealed record TransferSettingsDto(
    bool SendApproval,
    bool ReceiveShort,
    int Version,
    bool BelowZero = false)
{
    /// <summary>Whether this location may run below zero; off unless set.</summary>
    public bool BelowZero { get; init; } = BelowZero;

    /// <summary>The defaults: no approval needed to send, ReceiveShort on,
    /// version 0 and no running below zero.</summary>
    public static TransferSettingsDto Default { get; } = new(false, true, 0);
}

public sealed record SaveTransferSettingsRequest(
    bool SendApproval,
    bool ReceiveShort,
    int ExpectedVersion);
