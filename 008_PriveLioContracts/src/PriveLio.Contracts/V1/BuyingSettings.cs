namespace PriveLio.Contracts.V1;

// Слой 3 (закупки): контракт страницы «Закупки». Просмотр читает любой вошедший (для
// документов закупки и кредиторки), правит — только владелец с
// user.manage_permissions (как bir.configure и кадровые настройки).
// Контракт упрощён под UX 2026-06-18 (5.1): один опрос «Кредит поставщика — Да/Нет» → только
// SupplierCreditDays (кредит включён/срок); скрытый дефолт способа — наличные.

public sealed record BuyingSettingsDto(
    int? SupplierCreditDays,      // поставщику — кредит на N дней (null = выключен — весь долг наличными)
    string? SupplierPaymentTender, // оплата поставщику по умолчанию (ключ: cash/bank_transfer/card/easy_paisa/jazz_cash; null = наличными)
    string LandedCostMethod,      // «value» — себестоимость товара по сумме строки /«quantity» — /кол-во (приёмка + PO single-save)
    bool ReturnApproval,          // возврат поставщику — утверждение владельца
    string ReturnLimit,           // инвариант возвратов: «off» / «warn» / «block» (6.5)…
    int? ReturnLimitDays,         // …в пределах N дней (null = без ограничения по дням)
    int Version)                  // счётчик для оптимистичной блокировки
{
    public const string ByValue = "value";
    public const string ByQuantity = "quantity";
    public const string Off = "off";
    public const string Warn = "warn";
    public const string Block = "block";
    public const int CreditDaysMax = 365;
    public const int ReturnLimitDaysMax = 365;

    public static IReadOnlyList<string> MethodChoices { get; } = [ByValue, ByQuantity];
    public static IReadOnlyList<string> ReturnLimitChoices { get; } = [Off, Warn, Block];

    /// <summary>Допустимые способы оплаты поставщику (по умолчанию — наличными).</summary>
    public static IReadOnlyList<TenderDto> TenderChoices { get; } = [TenderDto.Cash, TenderDto.BankTransfer, TenderDto.Card, TenderDto.EasyPaisa, TenderDto.JazzCash];

    /// <summary>Ключ способа (для клиента/формы) в snake_case; null — способ не из списка, наследует наличные.</summary>
    public static string? TenderKey(TenderDto? tender) => tender is { } t && TenderChoices.Contains(t)
        ? System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(t.ToString())
        : null;

    /// <summary>ApiValues-ключ → способ (typo/устаревшее значение → null: наследует наличные по умолчанию).</summary>
    public static TenderDto? TenderOf(string? key) =>
        TenderChoices.Cast<TenderDto?>().FirstOrDefault(t => TenderKey(t) == key?.Trim().ToLowerInvariant());

    /// <summary>Типизированный способ оплаты поставщику; невалидное/пустое значение → null (= дефолт наличными, по умолчанию).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TenderDto? DefaultTender => TenderOf(SupplierPaymentTender);

    public static BuyingSettingsDto Default { get; } = new(SupplierCreditDays: null, SupplierPaymentTender: null,
        LandedCostMethod: ByValue, ReturnApproval: false, ReturnLimit: Off, ReturnLimitDays: null, Version: 0);
}

public sealed record SaveBuyingSettingsRequest(
    int? SupplierCreditDays,
    string? SupplierPaymentTender,
    string LandedCostMethod,
    bool ReturnApproval,
    string ReturnLimit,
    int? ReturnLimitDays,
    int ExpectedVersion);
