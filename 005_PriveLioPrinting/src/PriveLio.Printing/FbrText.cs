using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// The text of an invoice's FBR block: the verification notice, and the notes
/// shown when the invoice has not been reported.
/// </summary>
public static class FbrText
{
    public const string TaxAsaan = "Verify this invoice through FBR Tax Asaan Mobile App or SMS at 9966 and win exciting prizes in draw";
    public const string OfflineInvoice = "OFFLINE INVOICE";
    public const string OfflineNote = "Not yet reported to FBR. It is reported automatically when FBR can be reached.";
    public const string NotReported = "NOT REPORTED TO FBR";
    public const string NotReportedNote = "The bill was voided before FBR had it, so it was never sent.";

    /// <summary>
    /// True when FBR accepted this sale and gave it an invoice number.
    /// </summary>
    public static bool HasNumber(FbrReceiptDto fbr) =>
        fbr.Status == "accepted" && !string.IsNullOrWhiteSpace(fbr.InvoiceNumber);
}
