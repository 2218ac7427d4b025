/*
 * Applies one settings section sent back from the cloud sheet. It merges the keys that changed
 * over the store's saved values and hands the result to the service that owns that section.
 * SaveAsync reads the store settings row once and chooses a case by the section key. Each case
 * builds a full save request, taking each field from the change map when its key is present and
 * from the saved value otherwise, then awaits that service's save. Each request carries the
 * version read with the saved values, so the owning service knows which version the merge was
 * based on. An unrecognised key ends in a DomainException before any save is called.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>Saves one shared section from the mailed-back sheet — each value through the service that already serves the counter.</summary>
public sealed class SharedSectionWriter(
    IStoreDb db,
    StoreProfileService profiles,
    ShopSettingsService shop,
    ProductSettingsService products,
    BuyingSettingsService buying,
    BusinessSettingsService business,
    SignInPolicyService signIn,
    SecuritySettingsService security)
{
    /// <summary>Throws <see cref="DomainException"/> for a section this build doesn't yet know — the caller surfaces it.</summary>
    public async Task SaveAsync(Actor actor, SharedSection section, IReadOnlyDictionary<string, object> c, CancellationToken ct)
    {
        // SingleAsync needs exactly one settings row and throws if there are none or several. The
        // row is read without tracking because it only seeds the merge and is not saved through
        // this context.
        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Pick casts the stored object straight to the field's type, which is an unboxing. A value
        // must therefore be boxed as exactly that type: an int sent for a decimal field throws
        // InvalidCastException, and a null sent for a non-nullable value field throws too.
        switch (section.Key)
        {
            case "receipt":
                // Printer fields such as paper width, characters per line, copies, feed lines,
                // auto print, auto cut and drawer are not on the sheet, so they pass through as
                // saved. For Rounding, ReturnPolicy, Language, ItemNames and FontSize, the ??
                // turns a null, whether sent or saved, into an empty string; for example, rounding
                // sent as null saves as "".
                var r = StoreProfileService.ReceiptOf(store);
                await profiles.SaveReceiptAsync(actor, new SaveReceiptSettingsRequest(
                    r.PaperWidthMm, r.CharsPerLine, r.Copies, r.FeedLines, r.AutoPrint, r.AutoCut, r.OpenDrawer,
                    HeaderNote: Pick(c, "headerNote", r.HeaderNote),
                    Footer: Pick(c, "footer", r.Footer),
                    ShowCashier: Pick(c, "showCashier", r.ShowCashier),
                    ShowCustomer: Pick(c, "showCustomer", r.ShowCustomer),
                    ShowSavings: Pick(c, "showSavings", r.ShowSavings),
                    ShowBarcode: Pick(c, "showBarcode", r.ShowBarcode),
                    ShowNtn: Pick(c, "showNtn", r.ShowNtn),
                    ExpectedVersion: r.Version,
                    Rounding: Pick(c, "rounding", r.Rounding) ?? string.Empty,
                    ReturnPolicy: Pick(c, "returnPolicy", r.ReturnPolicy) ?? string.Empty,
                    ShowCustomerBalance: Pick(c, "showCustomerBalance", r.ShowCustomerBalance),
                    // The older email sheet doesn't send this; keep the saved choice, don't reset it to English.
                    Language: Pick(c, "language", r.Language) ?? string.Empty,
                    ItemNames: Pick(c, "itemNames", r.ItemNames) ?? string.Empty,
                    FontSize: Pick(c, "fontSize", r.FontSize) ?? string.Empty), ct);
                break;
            case "business":
                // Business details come from BusinessAsync, not from the settings row read above.
                // Phone, address and city are not on the sheet, so their loaded values go back
                // unchanged along with the loaded version.
                var bp = await profiles.BusinessAsync(actor, ct);
                await profiles.SaveBusinessAsync(actor, new SaveBusinessProfileRequest(
                    Pick(c, "shopName", bp.ShopName), Pick(c, "legalName", bp.LegalName), bp.Phone,
                    Pick(c, "email", bp.Email), bp.Address, bp.City, Pick(c, "ntn", bp.Ntn), bp.Version), ct);
                break;
            case "payments":
                // Keying by tender means ToDictionary throws if the saved list repeats a tender.
                // Each now[...] lookup below throws KeyNotFoundException if one of the six tenders
                // is missing from that list.
                var now = Tenders.Parse(store.TendersJson).ToDictionary(t => t.Tender);
                // Each tuple pairs a tender with its sheet key for Enabled and its sheet key for
                // ReferenceRequired. For example, a sheet holding only easyPaisa = false saves
                // EasyPaisa as disabled, and every other tender keeps its saved flags. On-account
                // and advance have no reference key, so their saved ReferenceRequired is always
                // kept; the third argument is null for all six.
                var tenders = new[]
                {
                    (TenderDto.Card, "card", "cardReference"),
                    (TenderDto.BankTransfer, "bankTransfer", "bankTransferReference"),
                    (TenderDto.EasyPaisa, "easyPaisa", "easyPaisaReference"),
                    (TenderDto.JazzCash, "jazzCash", "jazzCashReference"),
                    (TenderDto.OnAccount, "onAccount", (string?)null),
                    (TenderDto.Advance, "advance", null),
                }.Select(m => new TenderSettingDto(m.Item1, Pick(c, m.Item2, now[m.Item1].Enabled), null,
                    m.Item3 is null ? now[m.Item1].ReferenceRequired : Pick(c, m.Item3, now[m.Item1].ReferenceRequired))).ToList();
                // Payments are checked against PaymentsVersion, a column on the settings row
                // itself rather than a version read back by a section helper.
                await shop.SavePaymentsAsync(actor, new SavePaymentSettingsRequest(tenders, store.PaymentsVersion), ct);
                break;
            case "sales":
                // Only the maximum discount percent is on the sheet, and SalesSettingsVersion from
                // the row is sent as the expected version.
                await shop.SaveSalesAsync(actor, new SaveSalesSettingsRequest(
                    Pick(c, "maxDiscountPercent", store.MaxDiscountPercent), store.SalesSettingsVersion), ct);
                break;
            case "walkIn":
                var w = ShopSettingsService.WalkInOf(store);
                await shop.SaveWalkInAsync(actor, new SaveWalkInSettingsRequest(
                    Pick(c, "name", w.Name), Pick(c, "buyerDetails", w.BuyerDetails),
                    Pick(c, "buyerRequiredFrom", w.BuyerRequiredFrom), Pick(c, "customerRequired", w.CustomerRequired), w.Version), ct);
                break;
            case "priceMode":
                // The saved mode comes from ModeOf over the row, and the version comes from
                // PriceModeVersion on the row. Counters is not taken from the sheet.
                await shop.SavePriceModeAsync(actor, new SavePriceModeSettingsRequest(
                    Pick(c, "mode", ShopSettingsService.ModeOf(store)), Pick(c, "wholesaleNeedsCustomer", store.WholesaleNeedsCustomer),
                    Counters: null!, ExpectedVersion: store.PriceModeVersion), ct);
                break;
            case "heldBills":
                var hb = ShopSettingsService.HeldBillsOf(store);
                // Every held-bill field may come from the sheet; only the version is always the
                // saved one.
                await shop.SaveHeldBillsAsync(actor, new SaveHeldBillSettingsRequest(
                    Pick(c, "seenBy", hb.SeenBy), Pick(c, "maxPerCounter", hb.MaxPerCounter), Pick(c, "note", hb.Note),
                    Pick(c, "policy", hb.Policy), Pick(c, "discardAfterHours", hb.DiscardAfterHours), hb.Version), ct);
                break;
            case "billNumbers":
                var bn = ShopSettingsService.BillNumbersOf(store);
                await shop.SaveBillNumbersAsync(actor, new SaveBillNumberSettingsRequest(
                    Pick(c, "billPattern", bn.BillPattern), Pick(c, "returnPattern", bn.ReturnPattern),
                    Pick(c, "digits", bn.Digits), Pick(c, "scope", bn.Scope), Pick(c, "restart", bn.Restart), bn.Version), ct);
                break;
            case "cash":
                var cash = ShopSettingsService.CashOf(store);
                // This is read as decimal? so that a key sent as null yields null instead of
                // throwing. The approval flag follows the amount: an absent key keeps the saved
                // amount, null switches transfer approval off, and 5000 saves approval as on from
                // 5000. The opening float default is not on the sheet and stays as saved.
                var approval = Pick<decimal?>(c, "transferApprovalFrom", cash.TransferApprovalFrom);
                await shop.SaveCashAsync(actor, new SaveCashSettingsRequest(
                    cash.OpeningFloatDefault, Pick(c, "blindClose", cash.BlindClose),
                    Pick(c, "countByDenomination", cash.CountByDenomination), cash.Version,
                    TransferApproval: approval.HasValue, TransferApprovalFrom: approval), ct);
                break;
            case "khata":
                var kh = ShopSettingsService.KhataOf(store);
                await shop.SaveKhataAsync(actor, new SaveKhataSettingsRequest(
                    Pick(c, "overLimit", kh.OverLimit), Pick(c, "overdue", kh.Overdue), Pick(c, "overdueDays", kh.OverdueDays),
                    Pick(c, "paymentAllocation", kh.PaymentAllocation), kh.Version), ct);
                break;
            case "statements":
                var st = ShopSettingsService.StatementsOf(store);
                // Statement detail, shown fields, items, footer note and paper can all come from
                // the sheet.
                await shop.SaveStatementsAsync(actor, new SaveStatementSettingsRequest(
                    Pick(c, "detail", st.Detail), Pick(c, "show", st.Show), Pick(c, "items", st.Items),
                    Pick(c, "footerNote", st.FooterNote), Pick(c, "paper", st.Paper), st.Version), ct);
                break;
            case "alerts":
                var al = ShopSettingsService.AlertsOf(store);
                await shop.SaveAlertsAsync(actor, new SaveAlertSettingsRequest(
                    Pick(c, "lowStock", al.LowStock), Pick(c, "nearExpiry", al.NearExpiry),
                    Pick(c, "nearExpiryDays", al.NearExpiryDays), Pick(c, "overCreditLimit", al.OverCreditLimit), al.Version), ct);
                break;
            case "barcodes":
                var br = ProductSettingsService.BarcodesOf(store);
                // OwnBarcodePrefix and NextNumber are passed as null; they are taken neither from
                // the sheet nor from the saved rules.
                await products.SaveBarcodesAsync(actor, new SaveBarcodeRulesRequest(
                    Pick(c, "skuPrefix", br.SkuPrefix), Pick(c, "skuDigits", br.SkuDigits), Pick(c, "ownBarcode", br.OwnBarcode),
                    OwnBarcodePrefix: null, Pick(c, "duplicates", br.Duplicates), NextNumber: null, ExpectedVersion: br.Version), ct);
                break;
            case "itemDefaults":
                var idf = ProductSettingsService.ItemDefaultsOf(store);
                // Both reorder levels are read as decimal? so the sheet can clear them with null.
                // The tax rate unboxes to its saved type.
                await products.SaveItemDefaultsAsync(actor, new SaveItemDefaultsRequest(
                    Pick(c, "taxRate", idf.TaxRate), Pick<decimal?>(c, "reorderLevel", idf.ReorderLevel),
                    Pick<decimal?>(c, "reorderLevelLoose", idf.ReorderLevelLoose), idf.Version), ct);
                break;
            case "expiry":
                var ex = ProductSettingsService.ExpiryOf(store);
                await products.SaveExpiryAsync(actor, new SaveExpirySettingsRequest(Pick(c, "expiredSale", ex.ExpiredSale), ex.Version), ct);
                break;
            case "buying":
                var by = BuyingSettingsService.BuyingOf(store);
                // Every buying field can come from the sheet, including the return limit and its
                // day window.
                await buying.SaveBuyingAsync(actor, new SaveBuyingSettingsRequest(
                    Pick(c, "supplierCreditDays", by.SupplierCreditDays), Pick(c, "supplierPaymentTender", by.SupplierPaymentTender),
                    Pick(c, "landedCostMethod", by.LandedCostMethod), Pick(c, "returnApproval", by.ReturnApproval),
                    Pick(c, "returnLimit", by.ReturnLimit), Pick(c, "returnLimitDays", by.ReturnLimitDays), by.Version), ct);
                break;
            case "purchaseNumbers":
                var pn = BuyingSettingsService.PurchaseNumbersOf(store);
                await buying.SavePurchaseNumbersAsync(actor, new SavePurchaseNumberSettingsRequest(
                    Pick(c, "purchasePattern", pn.PurchasePattern), Pick(c, "returnPattern", pn.ReturnPattern),
                    Pick(c, "paymentPattern", pn.PaymentPattern), Pick(c, "digits", pn.Digits), Pick(c, "restart", pn.Restart), pn.Version), ct);
                break;
            case "transfers":
                var tr = BuyingSettingsService.TransfersOf(store);
                await buying.SaveTransfersAsync(actor, new SaveTransferSettingsRequest(
                    Pick(c, "sendApproval", tr.SendApproval), Pick(c, "receiveShort", tr.ReceiveShort), tr.Version), ct);
                break;
            case "documents":
                var d = BusinessSettingsService.DocumentsOf(store);
                // Language is named but stays in first position, so the following arguments still
                // bind by position. This language belongs to documents and is separate from the
                // receipt language in the receipt case.
                await business.SaveDocumentsAsync(actor, new SaveDocumentSettingsRequest(
                    Language: Pick(c, "language", d.Language), Pick(c, "dateFormat", d.DateFormat), Pick(c, "numberGrouping", d.NumberGrouping),
                    d.Version), ct);
                break;
            case "signIn":
                var sp = SignInPolicyService.Of(store);
                // passwordExpiryDays is read as int? so that null clears the expiry. Password and
                // PIN history are passed by name after the version.
                await signIn.SaveAsync(actor, new SaveSignInPolicyRequest(
                    Pick(c, "passwordMinLength", sp.PasswordMinLength), Pick(c, "passwordLettersAndDigits", sp.PasswordLettersAndDigits),
                    Pick<int?>(c, "passwordExpiryDays", sp.PasswordExpiryDays), Pick(c, "pinMinLength", sp.PinMinLength),
                    Pick(c, "refuseObviousPins", sp.RefuseObviousPins), Pick(c, "lockoutTries", sp.LockoutTries),
                    Pick(c, "lockoutMinutes", sp.LockoutMinutes), sp.Version,
                    PasswordHistory: Pick(c, "passwordHistory", sp.PasswordHistory),
                    PinHistory: Pick(c, "pinHistory", sp.PinHistory)), ct);
                break;
            case "signOut":
                var so = SecuritySettingsService.Of(store);
                // Both idle timeouts can come from the sheet; SecuritySettingsService.Of supplies
                // the saved values and the version.
                await security.SaveAsync(actor, new SaveSecuritySettingsRequest(
                    Pick(c, "idleMinutes", so.IdleMinutes), Pick(c, "counterIdleMinutes", so.CounterIdleMinutes), so.Version), ct);
                break;
            default:
                // The message uses the section's Title, and the code string lets the caller tell
                // this failure apart from others.
                throw new DomainException("cloud_change.unknown_section",
                    $"This version of PriveLio cannot take {section.Title} from PriveLio Cloud.", null);
        }
    }

    /// <summary>Absent from the sheet → the saved value; present (even empty) → what they wrote.</summary>
    private static T Pick<T>(IReadOnlyDictionary<string, object> changes, string key, T current)
        => changes.TryGetValue(key, out var v) ? (T)v : current;
}
