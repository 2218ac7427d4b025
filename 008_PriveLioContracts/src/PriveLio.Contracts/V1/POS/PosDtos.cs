/*
 * Immutable records carrying point-of-sale data: a priced quote with its lines and totals, and a
 * payment that ties a tender to an amount and reference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// PricesIncludeTax is left out of written JSON when false; PosFee and Rounding default to zero.
/// </summary>
public sealed record QuoteResponse(
    IReadOnlyList<QuoteLineDto> Lines,
    decimal GrossTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal Total,
    decimal PosFee = 0m,
    decimal Rounding = 0m,
    PriceTierDto? PriceTier = null,
    PriceTierDto? StartingTier = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool PricesIncludeTax = false);

/// <summary>
/// Both optional ids are omitted from written JSON when null.
/// </summary>
public sealed record PaymentInput(
    TenderDto Tender,
    decimal Amount,
    string Reference,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? MoneyAccountId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? PaymentIntentId = null);
