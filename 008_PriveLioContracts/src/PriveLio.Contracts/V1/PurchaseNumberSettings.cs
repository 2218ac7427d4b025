namespace PriveLio.Contracts.V1;

// Слой 3: шаблон номеров закупочных документов — три независимых
// шаблона с {branch}/{seq}, сброс счётчика, разрядность. Просмотр — любой
// вошедший (для «Сгенерировать номер N»); правка — владелец с user.manage_permissions.

public sealed record PurchaseNumberSettingsDto(
    string PurchasePattern,    // шаблон закупочной накладной (PO)
    string ReturnPattern,      // шаблон документа возврата
    string PaymentPattern,     // шаблон квитанции оплаты поставщику
    int Digits,                // разрядность {seq}
    string Restart,            // never/yearly/monthly — сброс счётчика
    int Version,               // счётчик для оптимистичной блокировки
    NextPurchaseNumbersDto? Next = null)
{
    public const string DefaultPurchasePattern = "{branch}-P{seq}";
    public const string DefaultReturnPattern = "{branch}-PR{seq}";
    public const string DefaultPaymentPattern = "{branch}-PV{seq}";

    public static PurchaseNumberSettingsDto Default { get; } = new(
        DefaultPurchasePattern, DefaultReturnPattern, DefaultPaymentPattern,
        Digits: 6, Restart: "never", Version: 0);
}

public sealed record NextPurchaseNumbersDto(
    string Purchase, string Return, string Payment);
