using System.Globalization;
using System.Windows.Data;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Controls;

/// <summary>
/// Translates the raw FBR fiscal status of a sale row into words a cashier can act on.
/// An unrecognised status reads "Not yet"; a sale without an FBR document shows nothing.
///
/// "Not sent (voided)" is NOT the same as "Refused" — the two are kept apart on purpose.
/// </summary>
public sealed class FbrStateText : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is SaleSummaryDto dto && dto.FbrDocumentId.HasValue)
        {
            return dto.FiscalStatus switch
            {
                "accepted" => "With FBR",
                "rejected" or "correction_required" => "Refused",
                "unknown_outcome" => "Check FBR",
                "submitting" => "Sending",
                "cancelled" => "Not sent (voided)",
                _ => "Not yet",
            };
        }

        return string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
