using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One tender as the shop sets it up.
/// </summary>
/// <param name="Gateway">
/// The key of the gateway the sale is handed to. <see cref="GatewayOff"/> means none: the tender
/// is only recorded.
/// </param>
public sealed record TenderSettingDto(
    TenderDto Tender,
    bool      Enabled,
    string?   AccountLabel              = null,
    bool      ReferenceRequired         = false,
    Guid?     DefaultMoneyAccountId     = null,
    string?   Gateway                   = null)
{
    /// <summary>The gateway key that means none.</summary>
    public const string GatewayOff = "off";
}

/// <summary>The whole payment configuration, and its version for the optimistic write.</summary>
public sealed record PaymentSettingsDto(IReadOnlyList<TenderSettingDto> Tenders, int Version)
{
    /// <summary>Every tender, in display order.</summary>
    public static IReadOnlyList<TenderDto> Order { get; } =
        [TenderDto.Cash, TenderDto.Card, TenderDto.BankTransfer, TenderDto.EasyPaisa, TenderDto.JazzCash, TenderDto.OnAccount, TenderDto.Advance];

    /// <summary>The tenders that take a destination account.</summary>
    public static IReadOnlyList<TenderDto> WithAccount { get; } = [TenderDto.Card, TenderDto.BankTransfer, TenderDto.EasyPaisa, TenderDto.JazzCash];

    /// <summary>What every shop does until it is changed — everything on.</summary>
    public static PaymentSettingsDto Default { get; } = new(Order.Select(t => new TenderSettingDto(t, true)).ToList(), Version: 0);

    /// <summary>This tender's setting, defaulting a missing row to enabled.</summary>
    public TenderSettingDto For(TenderDto tender) =>
        Tenders.FirstOrDefault(t => t.Tender == tender) ?? new TenderSettingDto(tender, Enabled: true);

    public bool Takes(TenderDto tender) => tender == TenderDto.Cash || For(tender).Enabled;
}

public sealed record SavePaymentSettingsRequest(IReadOnlyList<TenderSettingDto> Tenders, int ExpectedVersion);
