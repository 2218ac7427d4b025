/*
 * Defines every shop-wide settings group as a SharedSection: its typed fields, a selector for its
 * version and a reader that pulls its current values out of the stored settings. It also turns
 * those values into JSON, hashes them and reads them back. Values shaped like a reader's output go
 * through ToJson, which sorts keys and writes decimals as strings, and Hash digests that JSON so
 * equal values give equal hashes. A change coming from the cloud goes the other way through Parse,
 * which looks up each name among the section's fields and converts it with Read, refusing the
 * whole change at the first unknown or badly shaped value. Find returns the section for a key from
 * a dictionary built once from All.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

/// <summary>
/// Every "shop-wide" settings group, in one place: its fields, its version and the values it
/// currently holds.
/// </summary>
public static class SharedSections
{
    /// <summary>
    /// Section keys: each one is the Key of exactly one entry in All and is the string Find looks
    /// up, matched case-sensitively.
    /// </summary>
    public const string Receipt = "receipt";
    public const string Business = "business";
    public const string Payments = "payments";
    public const string Sales = "sales";
    public const string WalkIn = "walkIn";
    public const string PriceMode = "priceMode";
    public const string HeldBills = "heldBills";
    public const string BillNumbers = "billNumbers";
    public const string Cash = "cash";
    public const string Khata = "khata";
    public const string Statements = "statements";
    public const string Alerts = "alerts";
    public const string Barcodes = "barcodes";
    public const string ItemDefaults = "itemDefaults";
    public const string Expiry = "expiry";
    public const string Buying = "buying";
    public const string PurchaseNumbers = "purchaseNumbers";
    public const string Transfers = "transfers";
    public const string Documents = "documents";
    public const string SignIn = "signIn";
    public const string SignOut = "signOut";

    /// <summary>
    /// A flag is always a non-nullable boolean with no choice list; the helpers below build the
    /// same record with a different SharedFieldType.
    /// </summary>
    private static SharedField Flag(string key, string label)
        => new(key, SharedFieldType.Bool, label, false, null);

    /// <summary>
    /// Number, Amount and Words differ only in field type (Int, Decimal, Text). Nullable defaults
    /// to false, so a number or amount accepts null only where a section passes nullable: true,
    /// though Read lets any Text field take null.
    /// </summary>
    private static SharedField Number(string key, string label, bool nullable = false)
        => new(key, SharedFieldType.Int, label, nullable, null);

    private static SharedField Amount(string key, string label, bool nullable = false)
        => new(key, SharedFieldType.Decimal, label, nullable, null);

    private static SharedField Words(string key, string label, bool nullable = false)
        => new(key, SharedFieldType.Text, label, nullable, null);

    /// <summary>
    /// Builds a non-nullable Text field whose choices map each stored value to its label.
    /// ToDictionary throws if two choices share a value, which would surface the first time
    /// SharedSections is used.
    /// </summary>
    private static SharedField Choice(string key, string label,
        params (string Value, string Label)[] choices)
        => new(key, SharedFieldType.Text, label, false, choices.ToDictionary(c => c.Value, c => c.Label));

    /// <summary>
    /// Same as Choice, but the field is marked nullable.
    /// </summary>
    private static SharedField OptionalChoice(string key, string label,
        params (string Value, string Label)[] choices)
        => new(key, SharedFieldType.Text, label, true, choices.ToDictionary(c => c.Value, c => c.Label));

    /// <summary>
    /// Restart choices shared by the bill-number and purchase-number sections, so both offer the
    /// same three values.
    /// </summary>
    private static readonly (string Value, string Label)[] Restarts =
    [
        ("never", "never starts again"),
        ("yearly", "every year"),
        ("monthly", "every month"),
    ];

    /// <summary>
    /// Outcomes of a failed khata check: overLimit offers these three as they are, and overdue puts
    /// "off" in front of them, giving four choices.
    /// </summary>
    private static readonly (string Value, string Label)[] Rules =
    [
        ("block", "refused"),
        ("warn", "a warning the cashier confirms"),
        ("approval", "a manager's approval"),
    ];

    /// <summary>
    /// Each section is built from its key, a title, two further grouping strings, an optional note
    /// naming what stays each branch's own (null when nothing does), its fields, a selector for its
    /// version and a reader that turns the source into a field-key-to-value dictionary. Within a
    /// section, the reader's keys repeat the field keys one for one.
    /// </summary>
    public static IReadOnlyList<SharedSection> All { get; } =
    [
        new(Receipt, "Receipt look and words", "receipts", "settings.receipt",
            "Paper width, characters per line, copies, blank lines, printing, cutting and the drawer " +
            "stay each branch's own (they depend on its printers); the logo is chosen on each store PC.",
            [
                Words("headerNote", "Line under the shop's details", nullable: true),
                Words("footer", "Receipt footer", nullable: true),

                Flag("showCashier", "Cashier's name"),
                Flag("showCustomer", "Customer's name"),
                Flag("showSavings", "\"You saved\" line"),
                Flag("showBarcode", "Bill barcode"),
                Flag("showNtn", "NTN"),
                Choice("rounding", "Cash rounding",
                    ("none", "no rounding"), ("1", "nearest rupee"), ("5", "nearest Rs 5"), ("10", "nearest Rs 10")),
                Words("returnPolicy", "Return policy", nullable: true),
                Flag("showCustomerBalance", "Khata balance"),
                Choice("language", "Receipt words",
                    ("en", "English"), ("ur", "Urdu"), ("both", "English and Urdu")),
                Choice("itemNames", "Item lines",
                    ("english", "English names"), ("urdu", "Urdu names"), ("both", "both names")),
                Choice("fontSize", "Text size", ("normal", "normal"), ("large", "large")),
            ],
            s => s.ReceiptVersion,
            src =>
            {
                // ReceiptOf resolves the receipt settings from the shop settings alone; each
                // property is then copied under its field key, in the order of the field list.
                var r = StoreProfileService.ReceiptOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["headerNote"] = r.HeaderNote,
                    ["footer"] = r.Footer,
                    ["showCashier"] = r.ShowCashier,
                    ["showCustomer"] = r.ShowCustomer,
                    ["showSavings"] = r.ShowSavings,
                    ["showBarcode"] = r.ShowBarcode,
                    ["showNtn"] = r.ShowNtn,
                    ["rounding"] = r.Rounding,
                    ["returnPolicy"] = r.ReturnPolicy,
                    ["showCustomerBalance"] = r.ShowCustomerBalance,
                    ["language"] = r.Language,
                    ["itemNames"] = r.ItemNames,
                    ["fontSize"] = r.FontSize,
                };
            }),

        new(Business, "Business details", "business", "settings.business",
            "Phone, address and city stay each branch's own.",
            [
                Words("shopName", "Name on receipts", nullable: true),
                Words("legalName", "Registered name", nullable: true),
                Words("ntn", "NTN", nullable: true),
                Words("email", "Email", nullable: true),
            ],
            s => s.BusinessVersion,
            src =>
            {
                // Unlike the other readers, this one also passes the tenant and branch, so the
                // business values can depend on more than the shop settings.
                var b = StoreProfileService.BusinessOf(src.Tenant, src.Branch, src.Settings);
                // All four business fields are nullable text, so a blank value from the cloud
                // reads back as null.
                return new Dictionary<string, object>
                {
                    ["shopName"] = b.ShopName,
                    ["legalName"] = b.LegalName,
                    ["ntn"] = b.Ntn,
                    ["email"] = b.Email,
                };
            }),

        new(Payments, "Ways of paying", "payments", "settings.payments",
            "Each branch keeps its own bank and wallet accounts, each way of paying's default account " +
            "and its online gateway.",
            [
                Flag("card", "Card"),
                Flag("bankTransfer", "Bank transfer"),
                Flag("easyPaisa", "EasyPaisa"),
                Flag("jazzCash", "JazzCash"),
                Flag("onAccount", "On account (khata)"),
                Flag("advance", "From advance"),
                Flag("cardReference", "Card: reference required"),
                Flag("bankTransferReference", "Bank transfer: reference required"),
                Flag("easyPaisaReference", "EasyPaisa: reference required"),
                Flag("jazzCashReference", "JazzCash: reference required"),
            ],
            s => s.PaymentsVersion,
            src =>
            {
                // Tenders are parsed from JSON and indexed by tender. ToDictionary throws if a
                // tender appears twice, and each lookup below throws KeyNotFoundException if one
                // of the six tenders is missing from the parsed list.
                var t = Tenders.Parse(src.Settings.TendersJson).ToDictionary(x => x.Tender);
                // Six enabled flags and four reference flags; on-account and advance have no
                // reference field in this section.
                return new Dictionary<string, object>
                {
                    ["card"] = t[Contracts.V1.TenderDto.Card].Enabled,
                    ["bankTransfer"] = t[Contracts.V1.TenderDto.BankTransfer].Enabled,
                    ["easyPaisa"] = t[Contracts.V1.TenderDto.EasyPaisa].Enabled,
                    ["jazzCash"] = t[Contracts.V1.TenderDto.JazzCash].Enabled,
                    ["onAccount"] = t[Contracts.V1.TenderDto.OnAccount].Enabled,
                    ["advance"] = t[Contracts.V1.TenderDto.Advance].Enabled,
                    ["cardReference"] = t[Contracts.V1.TenderDto.Card].ReferenceRequired,
                    ["bankTransferReference"] = t[Contracts.V1.TenderDto.BankTransfer].ReferenceRequired,
                    ["easyPaisaReference"] = t[Contracts.V1.TenderDto.EasyPaisa].ReferenceRequired,
                    ["jazzCashReference"] = t[Contracts.V1.TenderDto.JazzCash].ReferenceRequired,
                };
            }),

        new(Sales, "Discount limit", "sales", "settings.sales", null,
            [Amount("maxDiscountPercent", "Discount limit (%)")],
            s => s.SalesSettingsVersion,
            src => new Dictionary<string, object>
            {
                ["maxDiscountPercent"] = ShopSettingsService.SalesOf(src.Settings).MaxDiscountPercent,
            }),

        new(WalkIn, "Walk-in customers", "sales", "settings.walk_in", null,
            [
                Words("name", "Walk-in name"),
                Choice("buyerDetails", "Buyer's name and mobile",
                    ("off", "not asked"), ("optional", "optional"), ("required", "required from an amount")),
                Amount("buyerRequiredFrom", "Required from (Rs)", nullable: true),
                Flag("customerRequired", "Every bill needs a customer"),
            ],
            s => s.WalkInVersion,
            src =>
            {
                // buyerRequiredFrom is a nullable Amount, so Parse accepts a JSON null or a blank
                // string for it.
                var w = ShopSettingsService.WalkInOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["name"] = w.Name,
                    ["buyerDetails"] = w.BuyerDetails,
                    ["buyerRequiredFrom"] = w.BuyerRequiredFrom,
                    ["customerRequired"] = w.CustomerRequired,
                };
            }),

        new(PriceMode, "Retail and wholesale", "sales", "settings.price_mode",
            "Each counter's starting prices stay the branch's own.",
            [
                Choice("mode", "How the shop sells", ("retail", "retail"),
                    ("retail_and_wholesale", "retail and wholesale, with a switch at the till"),
                    ("wholesale", "a wholesale shop")),
                Flag("wholesaleNeedsCustomer", "A wholesale bill needs a customer"),
            ],
            s => s.PriceModeVersion,
            src => new Dictionary<string, object>
            {
                ["mode"] = ShopSettingsService.ModeOf(src.Settings),
                ["wholesaleNeedsCustomer"] = src.Settings.WholesaleNeedsCustomer,
            }),

        new(HeldBills, "Held bills", "sales", "settings.held_bills", null,
            [
                Choice("seenBy", "Who finishes a held bill",
                    ("this_counter", "the counter it was held at"), ("any_counter", "any counter")),
                Number("maxPerCounter", "Most held bills a counter", nullable: true),
                Choice("note", "A name or note", ("optional", "optional"), ("required", "required")),
                Choice("policy", "Held bills left over",
                    ("keep", "kept"), ("settle_at_close", "settled before the shift closes"),
                    ("discard_after", "discarded after some hours")),
                Number("discardAfterHours", "Discarded after (hours)", nullable: true),
            ],
            s => s.HeldBillsVersion,
            src =>
            {
                // maxPerCounter and discardAfterHours are nullable Int fields: Read accepts a JSON
                // null for them but refuses one for a required Int such as digits in the next
                // section.
                var h = ShopSettingsService.HeldBillsOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["seenBy"] = h.SeenBy,
                    ["maxPerCounter"] = h.MaxPerCounter,
                    ["note"] = h.Note,
                    ["policy"] = h.Policy,
                    ["discardAfterHours"] = h.DiscardAfterHours,
                };
            }),

        new(BillNumbers, "Bill numbers", "sales", "settings.bill_numbers", null,
            [
                Words("billPattern", "Bill pattern"),
                Words("returnPattern", "Return pattern"),
                Number("digits", "Digits"),
                Choice("scope", "Counted", ("counter", "per counter"), ("shop", "across the shop")),
                Choice("restart", "The count", Restarts),
            ],
            s => s.BillNumbersVersion,
            src =>
            {
                // digits is a non-nullable Int, so Read refuses null or any value that does not
                // convert to int; restart takes one of the shared Restarts values.
                var b = ShopSettingsService.BillNumbersOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["billPattern"] = b.BillPattern,
                    ["returnPattern"] = b.ReturnPattern,
                    ["digits"] = b.Digits,
                    ["scope"] = b.Scope,
                    ["restart"] = b.Restart,
                };
            }),

        new(Cash, "Cash & shifts", "cash", "settings.cash",
            "The usual opening cash stays each branch's own.",
            [
                Flag("blindClose", "Blind closing"),
                Flag("countByDenomination", "Count by notes and coins"),
                Amount("transferApprovalFrom", "Approval for moving cash from (Rs)", nullable: true),
            ],
            s => s.CashSettingsVersion,
            src =>
            {
                // transferApprovalFrom is a nullable Decimal: ToJson writes it as a string through
                // Dec, and Read turns an empty or blank string back into null.
                var c = ShopSettingsService.CashOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["blindClose"] = c.BlindClose,
                    ["countByDenomination"] = c.CountByDenomination,
                    ["transferApprovalFrom"] = c.TransferApprovalFrom,
                };
            }),

        new(Khata, "Khata rules", "payments", "settings.khata", null,
            [
                Choice("overLimit", "A bill over the credit limit", Rules),
                Choice("overdue", "A bill while an old one is unpaid", [("off", "not checked"), .. Rules]),
                Number("overdueDays", "Unpaid for more than (days)", nullable: true),
                Choice("paymentAllocation", "A payment settles",
                    ("oldest_first", "the oldest bills first"), ("choose_bills", "the bills chosen")),
            ],
            s => s.KhataVersion,
            src =>
            {
                // overdueDays is nullable, while overLimit and overdue are text choices built from
                // the shared Rules list.
                var k = ShopSettingsService.KhataOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["overLimit"] = k.OverLimit,
                    ["overdue"] = k.Overdue,
                    ["overdueDays"] = k.OverdueDays,
                    ["paymentAllocation"] = k.PaymentAllocation,
                };
            }),

        new(Statements, "Statements", "payments", "settings.statements", null,
            [
                Choice("detail", "Statement shows",
                    ("lines", "every line with the running balance"), ("bills", "one row per bill")),
                Choice("show", "Bills", ("all", "everything in the period"), ("unpaid", "only the unpaid bills")),
                Flag("items", "Each bill's items"),
                Words("footerNote", "Note at the foot", nullable: true),
                Choice("paper", "Printed on", ("a4", "A4"), ("receipt", "the receipt printer")),
            ],
            s => s.StatementsVersion,
            src =>
            {
                // Statement settings come from ShopSettingsService like most sales and payments
                // sections; each value is copied under its field key.
                var st = ShopSettingsService.StatementsOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["detail"] = st.Detail,
                    ["show"] = st.Show,
                    ["items"] = st.Items,
                    ["footerNote"] = st.FooterNote,
                    ["paper"] = st.Paper,
                };
            }),

        new(Alerts, "Notifications", "alerts", "settings.alerts", null,
            [
                Flag("lowStock", "Low stock"),
                Flag("nearExpiry", "Near expiry"),
                Number("nearExpiryDays", "Near expiry within (days)"),
                Flag("overCreditLimit", "Over the credit limit"),
            ],
            s => s.AlertsVersion,
            src =>
            {
                // nearExpiryDays is a non-nullable Int, unlike the optional day counts in other
                // sections.
                var a = ShopSettingsService.AlertsOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["lowStock"] = a.LowStock,
                    ["nearExpiry"] = a.NearExpiry,
                    ["nearExpiryDays"] = a.NearExpiryDays,
                    ["overCreditLimit"] = a.OverCreditLimit,
                };
            }),

        new(Barcodes, "Barcode rules", "products", "settings.barcodes",
            "The in-store barcode prefix and the next number stay each branch's own (each branch " +
            "counts its own items).",
            [
                Words("skuPrefix", "Item code starts with"),
                Number("skuDigits", "Digits of the running number"),
                Choice("ownBarcode", "An item without a barcode gets",
                    ("sku", "its item code"), ("ean13", "an in-store EAN-13")),
                Choice("duplicates", "A barcode already on another item",
                    ("allow", "allowed"), ("refuse", "refused")),
            ],
            s => s.BarcodeRulesVersion,
            src =>
            {
                // Barcode rules come from ProductSettingsService, as do the item defaults and
                // expiry sections below.
                var b = ProductSettingsService.BarcodesOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["skuPrefix"] = b.SkuPrefix,
                    ["skuDigits"] = b.SkuDigits,
                    ["ownBarcode"] = b.OwnBarcode,
                    ["duplicates"] = b.Duplicates,
                };
            }),

        new(ItemDefaults, "New items", "products", "settings.item_defaults",
            "The reorder quantities a new item starts with stay each branch's own.",
            [
                Amount("taxRate", "Tax rate (%)"),
                Amount("reorderLevel", "Reorder level (whole units)", nullable: true),
                Amount("reorderLevelLoose", "Reorder level (sold loose)", nullable: true),
            ],
            s => s.ItemDefaultsVersion,
            src =>
            {
                // taxRate must have a value, while the two reorder levels may be null; all three
                // are decimals, so they go to JSON as strings.
                var d = ProductSettingsService.ItemDefaultsOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["taxRate"] = d.TaxRate,
                    ["reorderLevel"] = d.ReorderLevel,
                    ["reorderLevelLoose"] = d.ReorderLevelLoose,
                };
            }),

        new(Expiry, "Expiry", "products", "settings.expiry", null,
            [Choice("expiredSale", "Selling an item with expired stock",
                ("allow", "allowed"), ("warn", "a warning the cashier confirms"),
                ("approval", "a manager's approval"), ("block", "refused"))],
            s => s.ExpiryVersion,
            src => new Dictionary<string, object>
            {
                ["expiredSale"] = ProductSettingsService.ExpiryOf(src.Settings).ExpiredSale,
            }),

        new(Buying, "Suppliers and purchases", "buying", "settings.buying", null,
            [
                Number("supplierCreditDays", "A new supplier's credit days", nullable: true),
                OptionalChoice("supplierPaymentTender", "Supplier payments start with",
                    ("cash", "cash"),
                    ("bank_transfer", "bank transfer"),
                    ("card", "card"),
                    ("easy_paisa", "EasyPaisa"),
                    ("jazz_cash", "JazzCash")),
                Choice("landedCostMethod", "Charges shared",
                    ("value", "by value"), ("quantity", "by quantity")),
                Flag("returnApproval", "A return to a supplier needs a manager"),
                Choice("returnLimit", "Goods older than the shop's limit",
                    ("off", "not checked"), ("warn", "a warning"), ("block", "refused")),
                Number("returnLimitDays", "The shop's limit (days)", nullable: true),
            ],
            s => s.BuyingVersion,
            src =>
            {
                // supplierPaymentTender is the only OptionalChoice, so it is the one choice field
                // marked nullable.
                var b = BuyingSettingsService.BuyingOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["supplierCreditDays"] = b.SupplierCreditDays,
                    ["supplierPaymentTender"] = b.SupplierPaymentTender,
                    ["landedCostMethod"] = b.LandedCostMethod,
                    ["returnApproval"] = b.ReturnApproval,
                    ["returnLimit"] = b.ReturnLimit,
                    ["returnLimitDays"] = b.ReturnLimitDays,
                };
            }),

        new(PurchaseNumbers, "Purchase numbers", "buying", "settings.purchase_numbers", null,
            [
                Words("purchasePattern", "Purchase pattern"),
                Words("returnPattern", "Supplier return pattern"),
                Words("paymentPattern", "Supplier payment pattern"),
                Number("digits", "Digits"),
                Choice("restart", "The count", Restarts),
            ],
            s => s.PurchaseNumbersVersion,
            src =>
            {
                // The three patterns are text and digits is an Int; restart shares the Restarts
                // values with bill numbers.
                var p = BuyingSettingsService.PurchaseNumbersOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["purchasePattern"] = p.PurchasePattern,
                    ["returnPattern"] = p.ReturnPattern,
                    ["paymentPattern"] = p.PaymentPattern,
                    ["digits"] = p.Digits,
                    ["restart"] = p.Restart,
                };
            }),

        new(Transfers, "Transfers between branches", "buying", "settings.transfers", null,
            [
                Flag("sendApproval", "Sending goods needs a manager"),
                Flag("receiveShort", "Counting in short allowed"),
            ],
            s => s.TransfersVersion,
            src =>
            {
                // Both transfer values are flags, so Read requires JSON true or false for each.
                var t = BuyingSettingsService.TransfersOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["sendApproval"] = t.SendApproval,
                    ["receiveShort"] = t.ReceiveShort,
                };
            }),

        new(Documents, "Printed documents", "business", "settings.documents", null,
            [
                Choice("language", "Words on A4 documents", ("en", "English"), ("ur", "Urdu"), ("both", "English and Urdu")),
                Choice("dateFormat", "Dates", ("dd-MM-yyyy", "26-09-2026"), ("dd MMM yyyy", "26 Sep 2026")),
                Choice("numberGrouping", "Amounts", ("western", "1,234,567.00"), ("south_asian", "12,34,567.00 (lakhs and crores)")),
            ],
            s => s.DocumentsVersion,
            src =>
            {
                // Document settings come from BusinessSettingsService; each value is copied under
                // its field key.
                var d = BusinessSettingsService.DocumentsOf(src.Settings);
                return new Dictionary<string, object>
                {
                    ["language"] = d.Language,
                    ["dateFormat"] = d.DateFormat,
                    ["numberGrouping"] = d.NumberGrouping,
                };
            }),

        new(SignIn, "Sign-in & passwords", "security", "settings.sign_in", null,
            [
                Number("passwordMinLength", "Shortest password"),
                Flag("passwordLettersAndDigits", "Letters and digits"),
                Number("passwordExpiryDays", "Passwords expire after (days)", nullable: true),
                Number("pinMinLength", "Shortest PIN"),
                Flag("refuseObviousPins", "Obvious PINs refused"),
                Number("lockoutTries", "Wrong tries before a lock"),
                Number("lockoutMinutes", "Locked for (minutes)"),
                Number("passwordHistory", "A new password may not repeat the last (0: off)"),
                Number("pinHistory", "A new PIN may not repeat the last (0: off)"),
            ],
            s => s.SignInPolicyVersion,
            src =>
            {
                // Per their labels, the two history counts take 0 to switch the check off; both
                // are also named in AddedLater.
                var p = SignInPolicyService.Of(src.Settings);
                return new Dictionary<string, object>
                {
                    ["passwordMinLength"] = p.PasswordMinLength,
                    ["passwordLettersAndDigits"] = p.PasswordLettersAndDigits,
                    ["passwordExpiryDays"] = p.PasswordExpiryDays,
                    ["pinMinLength"] = p.PinMinLength,
                    ["refuseObviousPins"] = p.RefuseObviousPins,
                    ["lockoutTries"] = p.LockoutTries,
                    ["lockoutMinutes"] = p.LockoutMinutes,
                    ["passwordHistory"] = p.PasswordHistory,
                    ["pinHistory"] = p.PinHistory,
                };
            },
            AddedLater: new[] { "passwordHistory", "pinHistory" }),

        new(SignOut, "Sign-out after inactivity", "security", "settings.security", null,
            [
                Number("idleMinutes", "Back office (minutes)"),
                Number("counterIdleMinutes", "Counters (minutes)"),
            ],
            s => s.SecurityVersion,
            src =>
            {
                // Both idle limits are non-nullable Ints.
                var x = SecuritySettingsService.Of(src.Settings);
                return new Dictionary<string, object>
                {
                    ["idleMinutes"] = x.IdleMinutes,
                    ["counterIdleMinutes"] = x.CounterIdleMinutes,
                };
            }),
    ];

    /// <summary>
    /// Built once, when the class is first used. ToDictionary throws if two sections share a key,
    /// and the ordinal comparer makes lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, SharedSection> ByKey =
        All.ToDictionary(s => s.Key, StringComparer.Ordinal);

    /// <summary>
    /// Returns null for a null key as well as for an unknown one, so callers need only one null
    /// check.
    /// </summary>
    public static SharedSection? Find(string key) => key is null
        ? null : ByKey.TryGetValue(key, out var s) ? s : null;

    /// <summary>
    /// Writes at most 12 fractional digits with no trailing zeros, using "." whatever the machine's
    /// culture. For example, 12.50m gives "12.5" and 5.000m gives "5", so values that differ only
    /// in scale give the same text.
    /// </summary>
    public static string Dec(decimal d) => d.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>Keyed by name so keys sort; names are ordinal, so the order is stable.</summary>
    public static JsonObject ToJson(IReadOnlyDictionary<string, object> values)
    {
        // Each value becomes a JSON value chosen by its runtime type; decimals go in as strings
        // from Dec rather than as JSON numbers.
        var obj = new JsonObject();
        // Sorting by ordinal key makes the output independent of the dictionary's order: {b: true,
        // a: 1.50m} and {a: 1.5m, b: true} both give {"a":"1.5","b":true}.
        foreach (var (name, value) in values.OrderBy(v => v.Key, StringComparer.Ordinal))
        {
            // A null value is written as JSON null, and any type not listed is written as its
            // invariant-culture string.
            obj[name] = value switch
            {
                null => null,
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                decimal d => JsonValue.Create(Dec(d)),
                string s => JsonValue.Create(s),
                _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
            };
        }
        return obj;
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of the compact, key-sorted JSON, as 64 lower-case hex
    /// characters. Because ToJson sorts keys and normalises decimals, equal values hash the same
    /// whatever their insertion order or decimal scale.
    /// </summary>
    public static string Hash(IReadOnlyDictionary<string, object> values)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ToJson(values).ToJsonString())));

    /// <summary>
    /// One group's view of a change from the cloud, checked against this PC's own list: a store PC
    /// running a build that does not know a field, or a value of the wrong shape, refuses everything
    /// — an emptied group would otherwise put the shop back on defaults through "Use these now".
    /// </summary>
    public static Dictionary<string, object> Parse(SharedSection section, JsonObject values)
    {
        // Ordinal keys, matching ByKey and the sort in ToJson.
        var o = new Dictionary<string, object>(StringComparer.Ordinal);
        // Every property in the JSON must name a known field; fields the JSON leaves out are
        // absent from the result, not filled with defaults.
        foreach (var (name, node) in values)
        {
            // An unknown name throws at once, so no part of the change is returned.
            var field = section.Field(name)
                ?? throw new DomainException("cloud_change.unknown_setting",
                    $"This version of PriveLio does not know the setting '{name}' of {section.Title}. " +
                    "Update the store PC, then make the change again.");
            // Read throws on a value of the wrong shape, which also aborts the whole change.
            o[name] = Read(field, node);
        }
        // An empty object would pass the loop with nothing read, so it is refused here.
        if (o.Count == 0)
        {
            throw new DomainException("cloud_change.empty",
                $"The change from the cloud has no settings of {section.Title}.");
        }
        return o;
    }

    /// <summary>
    /// Converts one JSON node to the value for the field's type; every path either returns or
    /// reaches the throw at the end.
    /// </summary>
    private static object? Read(SharedField field, JsonNode? node)
    {
        // A JSON null is allowed for nullable fields and for every Text field, nullable or not; a
        // null for a non-nullable Bool, Int or Decimal is refused.
        if (node is null)
        {
            if (!field.Nullable && field.Type != SharedFieldType.Text) throw Unreadable(field.Key);
            return null;
        }
        // Objects and arrays are refused, since every field holds a single value.
        if (node is not JsonValue v) throw Unreadable(field.Key);

        switch (field.Type)
        {
            // Only a value that reads as a bool is returned; anything else breaks out to the throw
            // below.
            case SharedFieldType.Bool:
                if (v.TryGetValue<bool>(out var b)) return b;
                break;
            // A value that does not convert to int breaks out to the throw below.
            case SharedFieldType.Int:
                if (v.TryGetValue<int>(out var i)) return i;
                break;
            // Decimals are read first as strings, the form ToJson writes them in, and then as bare
            // JSON numbers.
            case SharedFieldType.Decimal:
                if (v.TryGetValue<string>(out var s))
                {
                    // A blank string means null only for a nullable field; for a required one, the
                    // trimmed empty string fails to parse below.
                    if (string.IsNullOrWhiteSpace(s) && field.Nullable) return null;
                    // After trimming, only a leading sign and a decimal point are allowed besides
                    // digits: " -2.5 " reads as -2.5, while "1,000" or "1e3" is unreadable.
                    if (!decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out var d))
                    {
                        throw Unreadable(field.Key);
                    }
                    return d;
                }
                // A JSON number is taken as it is if it fits in a decimal; the kind check keeps
                // other value kinds out of this branch.
                if (v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<decimal>(out var num)) return num;
                break;
            case SharedFieldType.Text:
                // Text is trimmed, and a blank string becomes null, the same result Read gives a
                // JSON null for text.
                if (v.TryGetValue<string>(out var t)) return string.IsNullOrWhiteSpace(t) ? null : t.Trim();
                break;
        }
        // Reached when the node's value does not match the field's type.
        throw Unreadable(field.Key);
    }

    /// <summary>
    /// Builds the exception without throwing it; Read throws it at each failing point, with the
    /// field key in the message.
    /// </summary>
    private static DomainException Unreadable(string key)
        => new("cloud_change.unreadable",
            $"The change from the cloud has an unreadable value for '{key}'.");
}
