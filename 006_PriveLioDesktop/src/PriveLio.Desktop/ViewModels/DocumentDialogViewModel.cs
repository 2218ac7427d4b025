/*
 * Builds the preview for one day-book document: LoadAsync fetches it from the store API by kind
 * and id, then fills one of Receipt, Facts or Message. Sales, voids and returns are rendered as
 * text receipts, using the session's print store, logo and receipt column width. Payment kinds
 * become a short list of labelled facts. Callers can ask CanOpen beforehand whether a kind has a
 * preview; a kind it rejects still reaches LoadAsync's message case. The loading work runs inside
 * TryAsync.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// A preview of one document from the day book: a sale or its void and a return as the
/// receipt printed for them, an account payment as its facts.
/// </summary>
public sealed partial class DocumentDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    /// <summary>
    /// The kind string decides the title words, which fetch LoadAsync makes and how the result is
    /// shown.
    /// </summary>
    private readonly string _sourceType;
    private readonly Guid _sourceId;
    /// <summary>
    /// Used only for the title and the message text; the fetch goes by _sourceId.
    /// </summary>
    private readonly string _number;

    [ObservableProperty]
    private IReadOnlyList<RenderedLine>? _receipt;

    [ObservableProperty]
    private IReadOnlyList<ReportFact>? _facts;

    [ObservableProperty]
    private string? _message;

    public DocumentDialogViewModel(StoreApi api, Session session, string sourceType, Guid sourceId, string number)
    {
        _api = api;
        _session = session;
        _sourceType = sourceType;
        _sourceId = sourceId;
        _number = number;
    }

    /// <summary>
    /// The kind's words are joined to the document number, so the title reads as the kind's words,
    /// a space, then the number.
    /// </summary>
    public override string Title => ReportDocs.Words(_sourceType) + " " + _number;

    public override double Width => 520;

    /// <summary>Whether a document of this kind has a preview.</summary>
    public static bool CanOpen(string sourceType) => sourceType switch
    {
        "sale" or "sale_void" or "sale_return"
            or "customer_receipt" or "customer_deposit"
            or "supplier_payment" or "supplier_advance"
            or "advance_refund" or "supplier_advance_refund" => true,
        _ => false,
    };

    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            switch (_sourceType)
            {
                case "sale":
                // A void is fetched and rendered through the same sale call as the sale itself,
                // using its own source id.
                case "sale_void":
                {
                    var sale = await _api.SaleAsync(_sourceId);
                    Receipt = TextReceiptRenderer.Render(
                        _session.WithLogo(ReceiptBuilder.ForSale(sale, _session.PrintStore, 0)),
                        _session.ReceiptColumns);
                    break;
                }

                case "sale_return":
                {
                    var document = await _api.ReturnDocumentAsync(_sourceId);
                    Receipt = TextReceiptRenderer.Render(
                        _session.WithLogo(ReceiptBuilder.ForReturn(document, _session.PrintStore, 0)),
                        _session.ReceiptColumns);
                    break;
                }

                case "customer_receipt":
                case "customer_deposit":
                case "supplier_payment":
                case "supplier_advance":
                case "advance_refund":
                case "supplier_advance_refund":
                {
                    var payment = await _api.PaymentAsync(_sourceId);
                    // Any party type other than Customer is worded as a supplier, which changes
                    // both the party label and the balance label.
                    var isCustomer = payment.PartyType == PartyTypeDto.Customer;
                    // Money is shown with an "Rs " prefix. A null reference adds nothing after the
                    // tender, while a reference such as "R12" adds " (R12)".
                    Facts =
                    [
                        new ReportFact("Number", payment.Number),
                        new ReportFact(isCustomer ? "Customer" : "Supplier", payment.PartyName),
                        new ReportFact("Date", Fmt.LocalTime(payment.PostedAtUtc)),
                        new ReportFact("Amount", "Rs " + Fmt.Money(payment.Amount)),
                        new ReportFact("Paid by", Fmt.Tender(payment.Tender)
                            + (payment.Reference is { } reference ? " (" + reference + ")" : string.Empty)),
                        new ReportFact(isCustomer ? "Owed after it" : "Owed to them after it", "Rs " + Fmt.Money(payment.BalanceAfter)),
                    ];
                    break;
                }

                default:
                    // Reached for any kind outside the listed cases, if the dialog is opened
                    // without checking CanOpen. The kind's words are lowercased so they fit
                    // mid-sentence.
                    Message = _number + " is a " + ReportDocs.Words(_sourceType).ToLowerInvariant()
                        + ". It has no preview here; find it in the day book.";
                    break;
            }
        });
    }
}
