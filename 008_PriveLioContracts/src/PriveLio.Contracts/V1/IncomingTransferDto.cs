namespace PriveLio.Contracts.V1;

/// <summary>One arrived transfer with its lines.</summary>
public sealed record IncomingTransferDto(Guid Id, string Number, string FromBranch, string Status,
    DateTime ArrivedAtUtc, string? Reason, decimal ValueTotal,
    string? ReceiptNumber, DateTime? ReceivedAtUtc, decimal? ShortValue, IReadOnlyList<IncomingLineDto> Lines);

/// <param name="ReceivedBaseQty">The confirmed count per line; null while not yet received.</param>
/// <param name="Lots">Per-lot arrivals; null when not supplied.</param>
/// <param name="Match">How the sent line resolved into this till's catalogue; null when unknown.</param>
/// <param name="MatchProductId">The product the match resolved to, if any.</param>
/// <param name="UnitCode">The unit the sender named, used alongside <c>SoldLoose</c>.</param>
/// <param name="Factor">Base units per one <c>UnitCode</c>, used alongside <c>SoldLoose</c>.</param>
public sealed record IncomingLineDto(Guid LineId, Guid ProductId, string Sku, string Title, string Variant,
    string BaseUnitCode, decimal BaseQty, decimal Value, decimal? ReceivedBaseQty, bool KnownHere,
    IReadOnlyList<LotDto>? Lots = null, bool TracksExpiryHere = false,
    string? Match = null, Guid? MatchProductId = null, string? MatchTitle = null, string? MatchNote = null,
    bool SoldLoose = false, string? UnitCode = null, decimal? Factor = null);
