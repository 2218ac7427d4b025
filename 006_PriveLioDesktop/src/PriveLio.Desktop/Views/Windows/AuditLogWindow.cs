/*
 * Turns audit entries from the server into display rows. AuditRow splits the entry's local
 * timestamp into date and time, maps the entity type to a word through AuditWords, and condenses
 * the changes into a one-line summary. ChangeRow shows a single changed field. Both route old and
 * new values through AuditRow.Show, so nulls, empty strings and long values read the same in the
 * list and in the detail grid.
 */
using System.Linq;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One audit entry, shaped for a row that does not need to parse anything.</summary>
public sealed record AuditRow(AuditEntryDto Entry)
{
    public string Date
    {
        get
        {
            var at = Fmt.LocalTime(Entry.AtUtc);
            // Date and Time both skip the character at Length - 6, so this relies on Fmt.LocalTime
            // ending in one separator plus a five-character time; a string shorter than six
            // characters throws here.
            return at.Substring(0, at.Length - 6);
        }
    }

    public string Time
    {
        get
        {
            var at = Fmt.LocalTime(Entry.AtUtc);
            return at.Substring(at.Length - 5);
        }
    }

    public string What => Entry.Label;
    public string Who => Entry.StaffName;
    public string Record => AuditWords.Record(Entry.EntityType);
    public string Reason => Entry.Reason;

    /// <summary>"price: 120 → 150, name: Tea → Green tea" — the headline of the change.</summary>
    public string Summary => Entry.Changes.Count == 0 ? string.Empty
        : string.Join("; ", Entry.Changes.Take(3).Select(c =>
            c.Old is null ? $"{c.Field}: {Show(c.New)}" : $"{c.Field}: {Show(c.Old)} → {Show(c.New)}"))
          + (Entry.Changes.Count > 3 ? $"; {Entry.Changes.Count - 3} more" : string.Empty);

    /// <summary>
    /// Null shows as a dash and an empty string as "(empty)". A value longer than 60 characters
    /// keeps its first 57 plus an ellipsis, so an 80-character value shows as 58.
    /// </summary>
    public static string Show(string? value) => value switch
    {
        null => "—",
        "" => "(empty)",
        var v when v.Length > 60 => v[..57] + "…",
        _ => value,
    };
}

/// <summary>Entity types the server writes, as words for a row label.</summary>
public static class AuditWords
{
    /// <summary>
    /// An unlisted type such as "gift_card" becomes "Gift card": first letter upper-cased,
    /// underscores turned to spaces. An empty type stays empty.
    /// </summary>
    public static string Record(string entityType) => entityType switch
    {
        "product" => "Item",
        "price_list" => "Price list",
        "promotion" => "Promotion",
        "tax_profile" => "FBR settings",
        "fiscal_document" => "FBR invoice",
        "tenant" => "Business",
        "store_settings" => "Store settings",
        "Branch" or "branch" => "Branch",
        "staff" => "Staff",
        "counter" => "Counter",
        "device" => "Till on another PC",
        "import_batch" => "Import",
        "shift" => "Shift",
        "customer" => "Customer",
        "supplier" => "Supplier",
        "cloud_change" => "Change from the cloud",
        "branch_transfer" => "Branch transfer",
        "customer_order" => "Customer order",
        "purchase_order" => "Purchase order",
        "stock_count" => "Stock count",
        "supplier_return" => "Supplier return",
        "location" => "Stock place",
        "sale" => "Bill",
        "sale_return" => "Return",
        "purchase" => "Purchase",
        _ => entityType.Length == 0 ? entityType : char.ToUpperInvariant(entityType[0]) + entityType[1..].Replace('_', ' '),
    };
}

/// <summary>One field that changed, shaped for a grid row.</summary>
public sealed record ChangeRow(AuditChangeDto Change)
{
    public string Field => Change.Field;
    public bool HasOld => Change.Old is not null;
    public string Old => AuditRow.Show(Change.Old);
    /// <summary>
    /// A null New reads "(removed)", unlike a null Old, which Show turns into a dash.
    /// </summary>
    public string New => Change.New is null ? "(removed)" : AuditRow.Show(Change.New);
}
