/*
 * Holds the fixed English and Urdu text that printed reports and account statements draw on, one
 * public static readonly ReceiptWord per phrase, plus an All list built by reflection. All
 * collects every public static field whose type is exactly ReceiptWord, paired with the field's
 * name. Adding, removing or renaming a field here therefore changes All with no other edit. Static
 * initializers run in textual order, so All is filled only after the fields written above it. A
 * new word must be declared above All, or it would still be unset when All reads it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PriveLio.Printing;

// The words the reports and statements are printed in — English next to the Urdu.
public static class DocumentText
{
    /// <summary>
    /// Every constructor call below passes the English text first and the Urdu text second. Keep
    /// that order when adding a word, because nothing checks which language went into which slot.
    /// </summary>
    public static readonly ReceiptWord SalesInvoice = new("Sales invoice", "سیلز انوائس");
    public static readonly ReceiptWord Item = new("Item", "شے");
    public static readonly ReceiptWord UnitPrice = new("Unit price", "فی یونٹ قیمت");
    public static readonly ReceiptWord Amount = new("Amount", "رقم");
    /// <summary>
    /// Total and TotalRow further down share the English "Total" but carry different Urdu. They are
    /// separate fields so that each can keep its own Urdu wording.
    /// </summary>
    public static readonly ReceiptWord Total = new("Total", "کل رقم");
    public static readonly ReceiptWord ReturnedSince = new("Returned since", "بعد میں واپس");
    public static readonly ReceiptWord Voided = new("Voided", "منسوخ");
    public static readonly ReceiptWord Page = new("Page", "صفحہ");
    public static readonly ReceiptWord Of = new("of", "از");
    /// <summary>
    /// Statement carries a {0} slot in both languages. Whatever fills it has to read well in both,
    /// and dropping the slot from only one half would make the two languages print different
    /// content.
    /// </summary>
    public static readonly ReceiptWord Statement = new("Statement: {0}", "حساب کا گوشوارہ: {0}");
    public static readonly ReceiptWord SupplierStatement = new("Supplier statement: {0}", "سپلائر کے حساب کا گوشوارہ: {0}");
    public static readonly ReceiptWord BalanceBefore = new("Balance before", "پچھلا بقایا");
    /// <summary>
    /// OwesTheShop and ShopOwes name opposite directions of the same kind of balance. Swapping them
    /// on a document would reverse the meaning of the figure printed beside them.
    /// </summary>
    public static readonly ReceiptWord OwesTheShop = new("Owes the shop", "دکان کا بقایا");
    public static readonly ReceiptWord ShopOwes = new("The shop owes", "دکان کے ذمے واجب الادا");
    public static readonly ReceiptWord AdvanceWithThem = new("Advance with them", "ان کے پاس پیشگی رقم");
    public static readonly ReceiptWord UnpaidBills = new("Unpaid bills", "بقایا بل");
    public static readonly ReceiptWord UnpaidOldestFirst = new("Unpaid bills (oldest first)", "بقایا بل (پرانے پہلے)");
    public static readonly ReceiptWord UnpaidToday = new("Unpaid bills today", "آج کے بقایا بل");
    public static readonly ReceiptWord Account = new("Account", "حساب");
    public static readonly ReceiptWord PaymentsInPeriod = new("Payments and credits in the period", "اس مدت کی ادائیگیاں اور کریڈٹ");
    public static readonly ReceiptWord BillsSettled = new("Bills (each with what settled it)", "بل (ہر بل کی ادائیگی کے ساتھ)");
    public static readonly ReceiptWord AdvancePaidToThem = new("Advance paid to them", "انہیں دی گئی پیشگی رقم");
    public static readonly ReceiptWord Document = new("Document", "دستاویز");
    public static readonly ReceiptWord Details = new("Details", "تفصیل");
    public static readonly ReceiptWord Billed = new("Billed", "بل کی رقم");
    /// <summary>
    /// BillAmount and BillColumn both read "Bill" in English but differ in Urdu. BillAmount shares
    /// its Urdu with Billed, while BillColumn has the same text as KindBill. Merging any of these
    /// fields would change the Urdu on some output.
    /// </summary>
    public static readonly ReceiptWord BillAmount = new("Bill", "بل کی رقم");
    public static readonly ReceiptWord BillColumn = new("Bill", "بل");
    public static readonly ReceiptWord Paid = new("Paid", "ادا شدہ");
    public static readonly ReceiptWord Balance = new("Balance", "بقایا");
    public static readonly ReceiptWord Settled = new("Settled", "بیباق");
    public static readonly ReceiptWord Due = new("Due", "واجب الادا");
    public static readonly ReceiptWord Days = new("Days", "دن");
    public static readonly ReceiptWord SettledBy = new("Settled by", "ادائیگی");
    public static readonly ReceiptWord Settles = new("Settles", "کن بلوں کی ادائیگی");
    /// <summary>
    /// SettlesInline is a lower-case English form of Settles. Its Urdu matches SettledBy, not
    /// Settles.
    /// </summary>
    public static readonly ReceiptWord SettlesInline = new("settles", "ادائیگی");
    public static readonly ReceiptWord MoneyIn = new("In", "جمع");
    public static readonly ReceiptWord MoneyOut = new("Out", "نکالی");
    public static readonly ReceiptWord Held = new("Held", "باقی");
    public static readonly ReceiptWord TotalRow = new("Total", "کل");
    public static readonly ReceiptWord ClosingBalance = new("Closing balance", "آخری بقایا");
    public static readonly ReceiptWord NothingInPeriod = new("Nothing in this period.", "اس مدت میں کچھ نہیں۔");
    public static readonly ReceiptWord AllDates = new("All dates", "تمام تاریخیں");
    /// <summary>
    /// The {0} slot sits at the end of the English and at the start of the Urdu, in both FromDate
    /// and UpToDate. This lets each language keep its own word order around the same value.
    /// </summary>
    public static readonly ReceiptWord FromDate = new("From {0}", "{0} سے");
    public static readonly ReceiptWord UpToDate = new("Up to {0}", "{0} تک");
    public static readonly ReceiptWord PaidWithBill = new("paid with the bill", "بل کے ساتھ ادا شدہ");
    public static readonly ReceiptWord OldestFirstNote = new("Payments settle the oldest bills first.", "ادائیگیاں پہلے سب سے پرانے بل بیباق کرتی ہیں۔");
    public static readonly ReceiptWord OldestFirstSupplierNote = new("Payments, credit notes and returns settle the oldest bills first.", "ادائیگیاں، کریڈٹ نوٹ اور واپسیاں پہلے سب سے پرانے بل بیباق کرتی ہیں۔");
    /// <summary>
    /// ChosenFirstNote sits beside two oldest-first notes: one for payments only, and a supplier
    /// one that also names credit notes and returns. Changing one note leaves the others as they
    /// are.
    /// </summary>
    public static readonly ReceiptWord ChosenFirstNote = new("A payment settles the bills chosen for it, then the oldest bills first.", "ہر ادائیگی پہلے اپنے لیے چنے گئے بل، پھر سب سے پرانے بل بیباق کرتی ہے۔");
    public static readonly ReceiptWord AdvanceApartNote = new("An advance is held apart and is not in the balance.", "پیشگی رقم الگ رکھی جاتی ہے اور بقایا میں شامل نہیں۔");
    public static readonly ReceiptWord SupplierAdvanceApartNote = new("An advance paid to the supplier is apart from what is owed.", "سپلائر کو دی گئی پیشگی رقم واجب الادا رقم سے الگ ہے۔");
    public static readonly ReceiptWord KindBill = new("Bill", "بل");
    public static readonly ReceiptWord KindBillVoided = new("Bill voided", "منسوخ شدہ بل");
    public static readonly ReceiptWord KindPayment = new("Payment", "ادائیگی");
    public static readonly ReceiptWord KindAdvancePaid = new("Advance paid", "پیشگی ادائیگی");
    public static readonly ReceiptWord KindAdvanceReturned = new("Advance paid back", "پیشگی رقم کی واپسی");
    public static readonly ReceiptWord KindCreditNote = new("Credit note", "کریڈٹ نوٹ");
    public static readonly ReceiptWord KindOpeningBalance = new("Opening balance", "ابتدائی بقایا");
    public static readonly ReceiptWord KindOther = new("Other", "دیگر");
    public static readonly ReceiptWord BalanceBeforeDate = new("Balance before {0}", "{0} سے پہلے کا بقایا");
    public static readonly ReceiptWord BillsAndCharges = new("Bills and other charges", "بل اور دیگر واجبات");
    public static readonly ReceiptWord PaymentsAndCredits = new("Payments and credits", "ادائیگیاں اور کریڈٹ");
    public static readonly ReceiptWord BalanceOnDate = new("Balance on {0}", "{0} کو بقایا");
    public static readonly ReceiptWord TodayDate = new("Today ({0})", "آج ({0})");
    public static readonly ReceiptWord Owed = new("owed", "واجب الادا");
    public static readonly ReceiptWord AdvanceWithThemInline = new("advance with them", "ان کے پاس پیشگی رقم");
    public static readonly ReceiptWord ReturnClaims = new("return claims", "واپسی کے دعوے");
    public static readonly ReceiptWord What = new("What", "قسم");
    public static readonly ReceiptWord Charges = new("Charges (+)", "واجبات (+)");
    /// <summary>
    /// The plus and minus signs in parentheses on Charges and PaidAndCredited are part of the
    /// stored text in both languages. They print exactly as written here.
    /// </summary>
    public static readonly ReceiptWord PaidAndCredited = new("Paid and credited (−)", "ادا اور کریڈٹ (−)");
    public static readonly ReceiptWord TotalsByKind = new("Totals by kind", "قسم وار کل");
    public static readonly ReceiptWord Kind = new("Kind", "قسم");
    public static readonly ReceiptWord Documents = new("Documents", "دستاویزات");
    public static readonly ReceiptWord EverythingBefore = new("Everything before {0}", "{0} سے پہلے کا سب کچھ");
    /// <summary>
    /// OwedToThem and InShopsFavour keep the "Rs" prefix unchanged inside the Urdu text, with {0}
    /// standing where the amount goes. The currency label travels with the word, not with the value
    /// filled in.
    /// </summary>
    public static readonly ReceiptWord OwedToThem = new("Rs {0} owed to them", "Rs {0} ان کو واجب الادا");
    public static readonly ReceiptWord InShopsFavour = new("Rs {0} in the shop's favour", "Rs {0} دکان کے حق میں");
    public static readonly ReceiptWord NothingOwed = new("Nothing owed", "کچھ واجب الادا نہیں");
    public static readonly ReceiptWord UnpaidTodayOldestFirst = new("Bills still unpaid today (oldest first)", "آج کے بقایا بل (پرانے پہلے)");
    /// <summary>
    /// SupplierBalanceNote holds two sentences in each language and is the last ReceiptWord above
    /// All. It is therefore the last entry All reads while it is being built.
    /// </summary>
    public static readonly ReceiptWord SupplierBalanceNote = new("Balance: what the shop owes the supplier less any advance with them; a negative balance is in the shop's favour. A bill voided the same day and its void both stay on the statement.", "بقایا: دکان کے ذمے سپلائر کی رقم، ان کے پاس پیشگی رقم نکال کر؛ منفی بقایا دکان کے حق میں ہے۔ اسی دن منسوخ کیا گیا بل اور اس کی منسوخی دونوں گوشوارے میں رہتے ہیں۔");

    // Every word above with its field name, in declaration order.
    public static IReadOnlyList<(string, ReceiptWord)> All { get; } =
        typeof(DocumentText).GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => f.FieldType == typeof(ReceiptWord))
            .Select(f => (f.Name, (ReceiptWord)f.GetValue(null)!))
            .ToList();
}
