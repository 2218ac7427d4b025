using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

// Statement (Kanda Sheet) for a customer: every receivable / party bill with its
// settlements, plus opening balance and summary totals.
public sealed record StatementBillDto(
    string SourceType,
    Guid SourceId,
    string DocumentNumber,
    DateOnly Date,
    decimal Amount,
    decimal Settled,
    decimal Due,
    int AgeDays,
    IReadOnlyList<SettlementDto> Settlements,
    decimal? DocumentTotal = null,  // source invoice's grand total (AR), for reference
    // Per-item detail of the source invoice (AR rows only), so the Bill modal shows
    // proper item columns instead of one lump "Amount" line.
    IReadOnlyList<StatementBillItemDto>? Items = null);
