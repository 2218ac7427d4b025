/*
 * Lets the settings page be searched by what a shopkeeper types. A fixed, hand-written index of
 * cards and pages pairs each display path with a string of keywords. Find tokenises the query with
 * Words and keeps only entries whose section or page the caller says is reachable. It then asks
 * Score for a number per entry, drops every entry scoring zero and returns the best ones. Score
 * and Find both tokenise through Words, so typed text and index text are split and lower-cased the
 * same way. Nothing is stored between calls, and the index is never changed by this code.
 */
using System.Globalization;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One findable setting: where it lives on the settings page and the words a shopkeeper
/// might type to go straight there.
/// </summary>
/// <param name="Title">the card or screen name, as the shopkeeper sees it</param>
/// <param name="Where">the group path on the settings page</param>
/// <param name="Section">the section key it opens</param>
/// <param name="Card">the card heading on a section page</param>
/// <param name="Page">a top-level page: sync / roles / staff</param>
/// <param name="Keywords">the words a shopkeeper would type — synonyms, Urdu-English, what the code calls it</param>
public sealed record SettingsSearchEntry(string Title, string Where, string? Section, string? Card, string? Page, string Keywords);

/// <summary>
/// Holds the static index and the search over it. The order of entries in Index matters, because
/// Find uses position to break ties between equal scores, so an entry placed earlier wins a tie.
/// </summary>
public static class SettingsSearch
{
    /// <summary>Every card on the page, with the ways a shopkeeper might name it.</summary>
    public static readonly IReadOnlyList<SettingsSearchEntry> Index =
    [
        new("Business details", "Shop › Business", "business", "Business", null, "business shop name legal registered phone mobile email address city ntn tax number contact"),
        new("Business day", "Shop › Business", "business", "Business day", null, "business day cutoff midnight late night after midnight day changes date"),
        new("Printed documents", "Shop › Business", "business", "Printed documents", null, "a4 invoice documents language urdu date format lakhs crores number grouping statement words reports right to left rtl z report csv excel headings"),
        new("Opening hours", "Shop › Business", "business", "Opening hours", null, "opening hours timings open close closed day week shift notice"),

        new("Business type", "Shop › Business type", "preset", null, null, "business type preset kiryana general store mini mart menus show every feature"),

        new("Barcode rules", "Shop › Products", "products", "Barcode rules", null, "barcode sku item code prefix ean ean13 in-store duplicate same barcode running number"),
        new("New items", "Shop › Products", "products", "New items", null, "new item default tax rate gst sales tax reorder level loose reorder quantity then order order quantity"),
        new("Prices and tax", "Shop › Products", "products", "Prices and tax", null, "prices include tax tax included inclusive price with tax shelf price mrp gst included before tax exclusive"),
        new("Expiry", "Shop › Products", "products", "Expiry", null, "expiry expired stock expiry date near expiry sell expired"),
        new("Adding items at the till", "Shop › Products", "products", "Adding items at the till", null, "quick add unknown barcode not found new item add at till scan cashier review pack carton dozen box service second barcode new code"),

        new("Suppliers and purchases", "Shop › Stock & buying", "buying", "Suppliers and purchases", null, "supplier credit days supplier payment landed cost freight loading charges return to supplier"),
        new("Purchase numbers", "Shop › Stock & buying", "buying", "Purchase numbers", null, "purchase number supplier return number supplier payment number numbering pattern"),
        new("Transfers between branches", "Shop › Stock & buying", "buying", "Transfers between branches", null, "transfer branch send goods approval receive short"),

        new("FBR POS", "Shop › FBR POS", "fbr", null, null, "fbr pral pos id ntn strn fiscal tax invoice reporting usin sandbox production token"),

        new("Ways of paying", "Selling & payments › Payments", "payments", "Payments", null, "payment tender cash card bank transfer easypaisa jazzcash wallet reference slip"),
        new("Khata rules", "Selling & payments › Payments", "payments", "Khata (bills on account)", null, "khata udhaar credit limit khata limit over limit overdue on account customer credit allocation"),
        new("Statements", "Selling & payments › Payments", "payments", "Statements", null, "statement customer statement supplier statement footer note ledger print"),
        new("Online payment gateway", "Selling & payments › Payments", "payments", "Online payment gateway", null, "online gateway raast qr simulator merchant"),
        new("Customer groups", "Selling & payments › Payments", "payments", "Customer groups", null, "customer group groups credit limit credit days shopkeepers hotels terms udhaar"),
        new("Late payment charges", "Selling & payments › Payments", "payments", "Late payment charges", null, "late payment charge late fee overdue charge penalty percent fixed cap khata udhaar"),
        new("Bank & wallet accounts", "Selling & payments › Bank & wallet accounts", "money-accounts", null, null, "bank account wallet card machine easypaisa jazzcash opening balance"),

        new("Discount limit", "Selling & payments › Sales", "sales", "Sales", null, "discount limit maximum discount percent cashier discount"),
        new("Retail and wholesale", "Selling & payments › Sales", "sales", "Retail and wholesale", null, "wholesale retail price tier thok counter prices"),
        new("Walk-in customers", "Selling & payments › Sales", "sales", "Walk-in customers", null, "walk-in walk in customer buyer name mobile customer required"),
        new("Held bills", "Selling & payments › Sales", "sales", "Held bills", null, "hold held bill park pending bill f8 discard"),
        new("Bill numbers", "Selling & payments › Sales", "sales", "Bill numbers", null, "bill number invoice number receipt number numbering pattern prefix restart"),

        new("Cash & shifts", "Selling & payments › Cash & shifts", "cash", "Cash & shifts", null, "opening float cash shift close blind close denomination notes coins"),
        new("Approval for moving cash", "Selling & payments › Cash & shifts", "cash", "Cash & shifts", null, "bank deposit withdrawal move cash approval"),
        new("Expense categories", "Selling & payments › Cash & shifts", "cash", "Expense categories", null, "expense category expenses rent salaries utilities"),

        new("Receipts", "Printing & devices › Counter & receipts", "receipts", "Printing", null, "receipt paper width 58 mm 80 mm footer header copies cut cash drawer rounding return policy khata balance"),
        new("Receipt language and logo", "Printing & devices › Counter & receipts", "receipts", "Language, size and logo", null, "receipt language urdu receipt item names font size large text logo picture image"),

        new("Printers on this PC", "Printing & devices › Printers on this PC", "printer", null, null, "printer receipt printer label printer a4 printer test print margins counter this pc zpl tspl zebra tsc xprinter dpi darkness speed gap black mark"),
        new("Barcode labels", "Printing & devices › Barcode labels", "labels", null, null, "label labels layout sticker price tag shelf label calibration designer design ean-8 upc-a code 39 itf-14 qr expiry date packed date wholesale"),
        new("Scales", "Printing & devices › Scales", "scales", null, null, "scale weighing kg weight scale label plu"),

        new("Sign-out after inactivity", "Staff & security › Sign-in & passwords", "security", "Sign-out after inactivity", null, "sign out signout logout log out auto logout idle inactivity timeout"),
        new("Passwords and PINs", "Staff & security › Sign-in & passwords", "security", "Passwords and PINs", null, "password pin length expiry expire lockout lock wrong tries obvious pin 1234 security reuse old password history previous passwords"),

        new("PCs & sign-in", "Staff & security › PCs & sign-in", "pc-access", "PCs and who signs in", null, "pc computer device counter pc back office till only who can sign in cashier store pc"),
        new("People on particular PCs", "Staff & security › PCs & sign-in", "pc-access", "People on particular PCs", null, "person staff member one pc allow block only on counter particular pc cashier only"),

        new("Notifications", "System › Notifications", "alerts", null, null, "notifications alerts low stock near expiry credit limit bell"),
        new("SMS reminders", "System › Notifications", "alerts", "SMS reminders", null, "sms text message reminder payment reminder sendpk api key sender id template balance test"),

        new("Backups", "System › Backups", "backups", "Backups", null, "backup backups restore backup password encrypted"),
        new("Backup schedule", "System › Backups", "backups", "Backup schedule", null, "backup schedule daily backup time times usb second copy folder retention keep days shift close warning several four times a day"),
        new("Copy to PriveLio Cloud", "System › Backups", "backups", "Copy to PriveLio Cloud", null, "cloud copy backup online offsite upload encrypted download copies privelio cloud"),

        new("Settings history", "System › Settings history", "history", null, null, "history who changed changes audit log settings changed"),
        new("System & updates", "System › System & updates", "system", null, null, "update updates version install night crash reports"),
        new("Appearance", "System › Appearance", "appearance", "Appearance", null, "appearance screen size zoom 110 125 bigger shortcuts keyboard"),
        new("Item names on screens", "System › Appearance", "appearance", "Item names on screens", null, "urdu urdu names item names screen bill page stock list till cart"),

        new("Cloud sync", "Sync & FBR page", null, null, "sync", "sync cloud privelio cloud pair unpair pause sync metered internet refused records dead letter resync daily hours pause hours schedule busy hours"),
        new("Send everything again", "Sync & FBR page", null, null, "sync", "send everything again resend full resend cloud lost data paired again"),

        new("Roles", "Roles page", null, null, "roles", "roles permissions role discount limit wholesale switch"),
        new("Staff & counters", "Staff & counters page", null, null, "staff", "staff users add cashier counters till pairing pin sign-in on a till"),
    ];

    /// <summary>
    /// Settings matching every word typed, best first; only the ones <paramref name="sections"/> and
    /// <paramref name="pages"/> can reach. A word matches a title or keyword word it starts
    /// ("prefi" → "prefix"), so a half-typed word still finds it.
    /// </summary>
    public static IReadOnlyList<SettingsSearchEntry> Find(string query, IReadOnlyCollection<string> sections, IReadOnlyCollection<string> pages, int take = 8)
    {
        // The query goes through the same tokeniser as the index, so "Bill Numbers," becomes
        // ["bill", "numbers"], and punctuation or doubled spaces add no words.
        var words = Words(query);
        // A blank or punctuation-only query yields no words. Score would give every entry 0 in
        // that case, so the result would be empty anyway; returning early just skips walking the
        // index.
        if (words.Count == 0)
        {
            return Array.Empty<SettingsSearchEntry>();
        }

        // An entry with a Section is kept only if that key is in sections, and its Page is not
        // looked at; an entry without one is checked against pages instead. Equal scores fall back
        // to position in Index, so the hand-written order is the secondary ranking. At most take
        // entries come back.
        return Index
            .Where(e => e.Section is { } section ? sections.Contains(section) : pages.Contains(e.Page))
            .Select(e => (entry: e, score: Score(e, words)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => Index.ToList().IndexOf(x.entry))
            .Take(take)
            .Select(x => x.entry)
            .ToList();
    }

    // Title matches beat keyword matches (the title is what the shopkeeper will see); a whole
    // word typed out scores more than a start of one, and the typed words found together score most.
    private static int Score(SettingsSearchEntry e, IReadOnlyList<string> words)
    {
        // Entry text is tokenised on every call with the same rules as the query, so "Cash &
        // shifts" becomes ["cash", "shifts"]. Hyphens are not split points, so "Walk-in" stays the
        // single word "walk-in", and a typed "walk" still matches it as a start.
        var title = Words(e.Title);
        var keywords = Words(e.Keywords);
        // The score only grows while words match; any unmatched typed word returns 0 before the
        // phrase bonus is considered.
        var score = 0;
        foreach (var w in words)
        {
            // A typed word counts as found in the title if any title word starts with it, so
            // "numb" finds the title word "numbers".
            var starts = title.Any(t => t.StartsWith(w, StringComparison.Ordinal));
            // Keywords are tested by word start too, not by substring, so "ill" does not find
            // "bill".
            var inside = keywords.Any(k => k.StartsWith(w, StringComparison.Ordinal));
            // Every typed word must start some title or keyword word, and one miss removes the
            // entry. For "bill number", "Held bills" drops out: its words hold "bill" but nothing
            // starting with "number".
            if (!starts && !inside)
            {
                return 0;
            }
            // Per word, a title start earns 3, otherwise a keyword start earns 1, plus 2 if the
            // word equals a whole title or keyword word. For "Bill numbers" and the query "bill
            // number", "bill" scores 3 + 2 and "number" scores 3 (title "numbers") + 2 (keyword
            // "number"), giving 10.
            score += (starts ? 3 : 1) + (title.Contains(w) || keywords.Contains(w) ? 2 : 0);
        }

        // The typed words are rejoined with single spaces for a phrase check.
        var together = string.Join(' ', words);
        // With two or more words, the entry gets 5 more if this phrase appears in the joined
        // keywords or the joined title. This is a plain substring test, so the phrase may start
        // mid-word, as "ash shift" would inside "cash shift". The "Bill numbers" example reaches
        // 10 + 5 = 15, since its keywords begin "bill number".
        return score + (words.Count > 1 && (string.Join(' ', keywords).Contains(together, StringComparison.Ordinal)
            || string.Join(' ', title).Contains(together, StringComparison.Ordinal)) ? 5 : 0);
    }

    /// <summary>Lower-cased words, split on spaces and punctuation the same way for what is typed
    /// and for the index.</summary>
    private static List<string> Words(string? text)
        => (text ?? string.Empty).ToLower(CultureInfo.InvariantCulture)
            .Split([' ', '&', ',', '.', '›', '/', '(', ')', ':', '\t'], StringSplitOptions.RemoveEmptyEntries).ToList();
}
