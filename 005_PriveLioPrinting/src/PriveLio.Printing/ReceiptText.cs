/*
 * Keeps every piece of fixed receipt wording as an English and Urdu pair, each a public static
 * readonly ReceiptWord field, so callers pick a field and print one half or both. Tender maps a
 * payment type from the contracts onto its pair and falls back to the type's own name. All
 * collects every pair with its field name through reflection, which ties it to the order the
 * fields are declared in. IsRightToLeft and HasRightToLeft test text for Hebrew or Arabic-script
 * characters, which the Urdu halves contain. A few pairs carry a {0} placeholder for a value
 * filled in later.
 */
namespace PriveLio.Printing;

/// <summary>
/// One piece of fixed receipt wording in both of its languages.
/// The bilingual setting shows both.
/// </summary>
public sealed record ReceiptWord(string English, string Urdu);

/// <summary>The fixed wording printed on receipts.</summary>
public static class ReceiptText
{

    public static readonly ReceiptWord SaleReceipt = new("SALE RECEIPT", "فروخت کی رسید");

    public static readonly ReceiptWord ReturnReceipt = new("RETURN RECEIPT", "واپسی کی رسید");

    public static readonly ReceiptWord PendingItems = new("PENDING ITEMS", "باقی اشیاء");

    /// <summary>
    /// DuplicateCopy and Copy share one Urdu word and differ only in English. As records they still
    /// compare unequal, and both are listed in All.
    /// </summary>
    public static readonly ReceiptWord DuplicateCopy = new("DUPLICATE COPY", "نقل");

    public static readonly ReceiptWord Copy = new("COPY", "نقل");

    public static readonly ReceiptWord Voided = new("VOIDED", "منسوخ");

    public static readonly ReceiptWord Bill = new("Bill", "بل نمبر");

    public static readonly ReceiptWord Date = new("Date", "تاریخ");

    public static readonly ReceiptWord Cashier = new("Cashier", "کیشیئر");

    public static readonly ReceiptWord Customer = new("Customer", "گاہک");

    public static readonly ReceiptWord Mobile = new("Mobile", "موبائل");

    public static readonly ReceiptWord Prices = new("Prices", "قیمتیں");

    public static readonly ReceiptWord Wholesale = new("Wholesale", "تھوک");

    public static readonly ReceiptWord Discount = new("Discount", "رعایت");

    public static readonly ReceiptWord Items = new("Items", "اشیاء");

    public static readonly ReceiptWord Qty = new("Qty", "مقدار");

    public static readonly ReceiptWord Subtotal = new("Subtotal", "ذیلی میزان");

    public static readonly ReceiptWord Tax = new("Tax", "ٹیکس");

    public static readonly ReceiptWord Rounding = new("Rounding", "راؤنڈنگ");

    public static readonly ReceiptWord PosFee = new("POS Service Fee", "پی او ایس سروس فیس");

    public static readonly ReceiptWord Total = new("TOTAL", "کل رقم");

    /// <summary>
    /// Each listed tender maps to its own field, and Advance goes to FromAdvance rather than to a
    /// field of the same name. Any value not listed here falls back to a new pair built from
    /// ToString, so it still prints, with the enum name in both halves. An undefined numeric value
    /// such as 42 prints as "42". The fallback builds a fresh instance on each call instead of
    /// reusing a shared field.
    /// </summary>
    public static ReceiptWord Tender(PriveLio.Contracts.V1.TenderDto tender) => tender switch
    {
        PriveLio.Contracts.V1.TenderDto.Cash => Cash,
        PriveLio.Contracts.V1.TenderDto.Card => Card,
        PriveLio.Contracts.V1.TenderDto.BankTransfer => BankTransfer,
        PriveLio.Contracts.V1.TenderDto.EasyPaisa => EasyPaisa,
        PriveLio.Contracts.V1.TenderDto.JazzCash => JazzCash,
        PriveLio.Contracts.V1.TenderDto.OnAccount => OnAccount,
        PriveLio.Contracts.V1.TenderDto.Advance => FromAdvance,
        _ => new ReceiptWord(tender.ToString(), tender.ToString())
    };

    /// <summary>
    /// Cash through FromAdvance are the pairs Tender returns. Renaming or removing one of them
    /// means changing the switch above as well.
    /// </summary>
    public static readonly ReceiptWord Cash = new("Cash", "نقد");

    public static readonly ReceiptWord Card = new("Card", "کارڈ");

    public static readonly ReceiptWord BankTransfer = new("Bank transfer", "بینک ٹرانسفر");

    public static readonly ReceiptWord EasyPaisa = new("EasyPaisa", "ایزی پیسہ");

    public static readonly ReceiptWord JazzCash = new("JazzCash", "جاز کیش");

    public static readonly ReceiptWord OnAccount = new("On account", "ادھار");

    public static readonly ReceiptWord FromAdvance = new("From advance", "پیشگی رقم سے");

    public static readonly ReceiptWord Account = new("Account", "اکاؤنٹ");

    public static readonly ReceiptWord PaidOnline = new("Paid online", "آن لائن ادائیگی");

    public static readonly ReceiptWord TestGateway = new("TEST gateway, no real money", "آزمائشی گیٹ وے، اصل رقم نہیں");

    public static readonly ReceiptWord Change = new("Change", "واپس کی گئی رقم");

    public static readonly ReceiptWord KhataBalance = new("Khata balance", "کھاتے کا بقایا");

    /// <summary>
    /// {0} is a composite format placeholder that appears once in each half, so one formatted
    /// amount fills either language. RefundedOutside and PartReady follow the same pattern.
    /// </summary>
    public static readonly ReceiptWord YouSaved = new("You saved Rs. {0} on this bill", "اس بل پر آپ کی بچت: Rs. {0}");

    public static readonly ReceiptWord VoidedBy = new("By", "منسوخ کرنے والا");

    public static readonly ReceiptWord Reason = new("Reason", "وجہ");

    public static readonly ReceiptWord ThankYou = new("Thank you for shopping with us.", "خریداری کا شکریہ۔");

    public static readonly ReceiptWord Tel = new("Tel", "فون");

    public static readonly ReceiptWord ReturnNumber = new("Return", "واپسی نمبر");

    public static readonly ReceiptWord OriginalBill = new("Original bill", "اصل بل");

    public static readonly ReceiptWord WithoutBill = new("None (without a bill)", "کوئی نہیں (بل کے بغیر)");

    public static readonly ReceiptWord ApprovedBy = new("Approved by", "منظور کنندہ");

    public static readonly ReceiptWord Returned = new("returned", "واپس");

    public static readonly ReceiptWord Damaged = new("(damaged)", "(خراب)");

    public static readonly ReceiptWord Refund = new("REFUND", "رقم کی واپسی");

    public static readonly ReceiptWord RefundedBy = new("Refunded by", "واپسی کا طریقہ");

    public static readonly ReceiptWord RefundedOutside = new("Refunded outside PriveLio, ref {0}", "رقم PriveLio سے باہر واپس کی گئی، حوالہ {0}");

    public static readonly ReceiptWord Order = new("Order", "آرڈر نمبر");

    public static readonly ReceiptWord Ordered = new("Ordered", "آرڈر کی تاریخ");

    public static readonly ReceiptWord HeldUntil = new("Held until", "محفوظ رکھنے کی آخری تاریخ");

    public static readonly ReceiptWord Ready = new("ready", "تیار");

    public static readonly ReceiptWord Awaited = new("awaited", "انتظار میں");

    public static readonly ReceiptWord PartReady = new("{0} ready, rest awaited", "{0} تیار، باقی انتظار میں");

    public static readonly ReceiptWord ToCollect = new("to collect", "لینا باقی");

    public static readonly ReceiptWord StillToCollect = new("Still to collect", "لینا باقی ہے");

    public static readonly ReceiptWord AlreadyCollected = new("Already collected", "لیا جا چکا");

    public static readonly ReceiptWord AdvanceHeld = new("Advance held", "پیشگی جمع");

    public static readonly ReceiptWord TaxIncluded = new("Tax included", "شامل ٹیکس");

    public static readonly ReceiptWord PricesIncludeTax = new("Prices include tax", "قیمتوں میں ٹیکس شامل ہے");

    /// <summary>
    /// PendingNote and every other ReceiptWord field must stay declared before All. Static
    /// initializers run in text order, and All reads field values by reflection when it is built. A
    /// ReceiptWord field placed after All would still be listed, but with a null value.
    /// </summary>
    public static readonly ReceiptWord PendingNote = new(
        "This is not a bill. Bring it when you collect; prices are as agreed on the order.",
        "یہ بل نہیں ہے۔ سامان لیتے وقت یہ پرچی ساتھ لائیں؛ قیمتیں آرڈر کے مطابق ہیں۔");

    /// <summary>All of the fixed wording, labelled by field name.</summary>
    public static IReadOnlyList<(string Name, ReceiptWord Word)> All { get; } =
        typeof(ReceiptText).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.FieldType == typeof(ReceiptWord))
            .Select(f => (f.Name, (ReceiptWord)f.GetValue(null)!))
            .ToList();

    /// <summary>
    /// Whether a character belongs to a right to left script: the Hebrew
    /// and Arabic blocks and the Hebrew and Arabic presentation forms.
    /// </summary>
    public static bool IsRightToLeft(char c) =>
        (c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF);

    /// <summary>
    /// Returns false for null or empty text without scanning. Otherwise it returns true as soon as
    /// one character falls in a right to left range. For example, "Rs. 500" gives false. The Urdu
    /// half of Cash gives true because its first letter, U+0646, lies inside 0x0590 to 0x08FF.
    /// Mixed text such as the Urdu half of YouSaved, which also holds Latin "Rs." and a
    /// placeholder, is true as well.
    /// </summary>
    public static bool HasRightToLeft(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(IsRightToLeft);
}
