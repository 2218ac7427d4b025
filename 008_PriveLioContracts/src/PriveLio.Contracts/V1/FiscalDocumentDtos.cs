using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>One tax attempt recorded against a <see cref="FiscalDocumentDto"/>.</summary>
public sealed record FiscalAttemptDto(
    [property: JsonPropertyName("attemptNo")] int AttemptNo,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("startedAtUtc")] DateTime StartedAtUtc,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// A fiscal document with its route, status and the history of its attempts.
/// </summary>
public sealed record FiscalDocumentDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("saleId")] Guid? SaleId,
    [property: JsonPropertyName("saleNumber")] string SaleNumber,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("route")] string Route,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("providerReference")] string ProviderReference,
    [property: JsonPropertyName("lastMessage")] string LastMessage,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("createdAtUtc")] DateTime CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTime UpdatedAtUtc,
    [property: JsonPropertyName("history")] IReadOnlyList<FiscalAttemptDto> History,
    [property: JsonPropertyName("kind")] string Kind = "sale",
    [property: JsonPropertyName("usin")] string? Usin = null,
    [property: JsonPropertyName("environment")] string? Environment = null,
    [property: JsonPropertyName("nextAttemptAtUtc")] DateTime? NextAttemptAtUtc = null);

/// <summary>An FBR receipt for a fiscal document.</summary>
public sealed record FbrReceiptDto(
    [property: JsonPropertyName("documentId")] Guid DocumentId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("environment")] string Environment,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("invoiceNumber")] string InvoiceNumber,
    [property: JsonPropertyName("posId")] string PosId,
    [property: JsonPropertyName("ntn")] string? Ntn,
    [property: JsonPropertyName("strn")] string? Strn);
