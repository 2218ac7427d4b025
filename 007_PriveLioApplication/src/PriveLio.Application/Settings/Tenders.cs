using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Settings;

/// What counts at the counter, and how. Settings, Payments.
///
/// Why this exists
/// ---------------
/// The takings view has sixty characters for a row label, and a cash-counting
/// surface has no justification to say "cash drawer" where the till says
/// "cash". Which tenders take money, what a bank card is to be called, and
/// whether a transfer must quote its reference — decided rather than asked of
/// every cashier.
///
/// Storage
/// -------
/// A single JSON column on <c>StoreSettings</c>, as <c>SalesVat</c>,
/// <c>PoisonRule</c> and <c>PosAppearance</c> are. The list of tenders is
/// fixed in the domain — there is no table of methods of payment to manage —
/// so a column is the right shape. What is stored is only what an operator has
/// changed: <see cref="Parse"/> fills the rest from the defaults below, so a
/// store that has never opened this screen reads exactly as it did before.
/// docs/09-key-decisions.md §16.1.
public static class Tenders
{
    /// Everything the store has said about the tenders it takes — read from the
    /// column, validated, and joined to the known set so a tender the rules
    /// predate is still there, switched on.
    public static IReadOnlyList<TenderSettingDto> Parse(string? json)
    {
        List<Stored> stored;
        try
        {
            stored = string.IsNullOrWhiteSpace(json)
                ? []
                // ApiJson.Options, as every other settings column, so a row
                // reads the same way the request that wrote it did.
                : System.Text.Json.JsonSerializer.Deserialize<List<Stored>>(json, ApiJson.Options) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            // A row this build cannot read falls back to the defaults rather
            // than to nothing: cash must stay takeable.
            stored = [];
        }

        return PaymentSettingsDto.Order.Select(t =>
        {
            var s = stored.LastOrDefault(x => x.Tender == t);
            if (s is null)
            {
                return new TenderSettingDto(t, true, null, false, null, null);
            }

            var enabled = t == TenderDto.Cash || s.Enabled;
            var label = PaymentSettingsDto.WithAccount.Contains(t) ? s.AccountLabel : null;
            var requiredHere = PaymentSettingsDto.WithAccount.Contains(t) && s.ReferenceRequired;
            return new TenderSettingDto(t, enabled, label, requiredHere, PaymentSettingsDto.WithAccount.Contains(t) ? s.DefaultMoneyAccountId : null, PaymentSettingsDto.WithAccount.Contains(t) ? s.Gateway : null);
        }).ToList();
    }

    /// The column's value for <paramref name="rules"/>.
    public static string Serialize(IEnumerable<TenderSettingDto> rules) =>
        System.Text.Json.JsonSerializer.Serialize(
            rules.Select(r => new Stored(r.Tender, r.Enabled, r.AccountLabel, r.ReferenceRequired, r.DefaultMoneyAccountId, r.Gateway)).ToList(),
            ApiJson.Options);

    /// The tender's name as this store says it, for a takings row.
    public static string Label(TenderDto tender) => tender switch
    {
        TenderDto.Cash => "Cash",
        TenderDto.Card => "Card",
        TenderDto.BankTransfer => "Bank transfer",
        TenderDto.EasyPaisa => "EasyPaisa",
        TenderDto.JazzCash => "JazzCash",
        TenderDto.OnAccount => "On account (khata)",
        TenderDto.Advance => "From advance",
        _ => tender.ToString(),
    };

    public static string Label(PriveLio.Domain.Sales.Tender tender) => Label((TenderDto)tender);

    private sealed record Stored(
        TenderDto Tender,
        bool Enabled,
        string? AccountLabel,
        bool ReferenceRequired,
        Guid? DefaultMoneyAccountId = null,
        string? Gateway = null);
}
