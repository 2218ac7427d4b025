using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

// ── Gateway credentials ──────────────────────────────────────────────────────

/// <summary>Input credentials envelope for one payment gateway (EasyPaisa / JazzCash).</summary>
public sealed record GatewayCredentialsInput(
    string Provider,
    string MerchantId,
    string SecretKey,
    bool Clear = false,
    string? Password = null,
    string? ApiUrl = null);

// ── Production authorization ─────────────────────────────────────────────────

/// <summary>Production-mode authorization payload embedded in the save request.</summary>
public sealed record GatewayProductionInput(
    string Provider,
    bool On,
    string? Confirmation = null);

// ── Save request ─────────────────────────────────────────────────────────────

/// <summary>
/// Bundled save request for payment-gateway settings.
/// </summary>
public sealed record SavePaymentGatewaySettingsRequest(
    string SimulatorBehaviour,
    int SimulatorDelaySeconds,
    IReadOnlyList<GatewayCredentialsInput> Credentials,
    int ExpectedVersion,
    GatewayRelayInput? Relay = null,
    GatewayProductionInput? Production = null);

// ── Test gateway ─────────────────────────────────────────────────────────────

/// <summary>Trigger a gateway connectivity test for a specific provider.</summary>
public sealed record TestGatewayRequest(string Provider);

/// <summary>Result of a gateway connectivity test.</summary>
public sealed record GatewayTestResultDto(
    string Provider,
    bool Ok,
    string Message,
    DateTime CheckedAtUtc);

// ── Payment intent ────────────────────────────────────────────────────────────

/// <summary>
/// Request to initiate a mobile-wallet payment intent.
/// </summary>
public sealed record CreatePaymentIntentRequest(
    Guid IdempotencyKey,
    Guid BillCommandId,
    Guid CounterId,
    TenderDto Tender,
    decimal Amount,
    Guid? MoneyAccountId = null,
    string? CustomerPhone = null,
    string? CustomerCnic = null);
