namespace PriveLio.Contracts.V1;

/// <summary>
/// Maps an existing product onto a scale record.
/// </summary>
/// <param name="SamePlu">
/// Some scale models carry the barcode when the PLU is copied from the
/// details sent to the scale.
/// </param>
public sealed record MapBillingScaleRecordRequest(
    Guid ProductId,
    bool SamePlu = true);

public sealed record DismissBillingScaleRecordRequest(string Reason);

public sealed record BillingScaleSetAsideDto(int SetAside, string Message);

public sealed record BillingScalePortsDto(
    IReadOnlyList<string> Ports,
    string? Hint);

// Found-device shape for the Settings quick picker. PortOpen flags
// units that will accept a push; the rest are still listed because
// the picker lets the merchant type an IP manually. Zlg surfaces
// vendor matches when the OUI block is known so the picker can
// highlight likely-supported hardware.
public sealed record BillingScaleSearchDto(
    IReadOnlyList<FoundBillingScaleDto> Found,
    IReadOnlyList<string> PcAddresses,
    int Port,
    int Tried,
    string Message);

public sealed record FoundBillingScaleDto(
    string Ip,
    bool PortOpen,
    string Mac,
    bool Zlg,
    bool SameNetwork);

// NameOnScale / Problem are free text, not enums. Zlg
// ZLGRetMessage values are vendor text and expand across firmware
// revisions; keeping them as strings lets an operator see an unknown
// status verbatim instead of needing a new enum case per revision.
public sealed record BillingScaleItemDto(
    Guid ProductId,
    int Plu,
    string Name,
    string? UrduName,
    string UnitCode,
    decimal? Price,
    string? NameOnScale,
    string? Problem,
    string Status,
    DateTime? SentAtUtc);
