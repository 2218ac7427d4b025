/*
 * Kinds of fiscal document: sale, credit note or void credit note.
 */
namespace PriveLio.Domain.Fiscal;

public enum FiscalDocumentKind
{
    Sale = 1,
    CreditNote = 2,
    VoidCreditNote = 3,
}
