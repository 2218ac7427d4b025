using PriveLio.Contracts.V1;

namespace PriveLio.Application.Payments;

/// <summary>
/// Which gateway drivers exist and what each one needs; a driver that is not built yet says why.
/// </summary>
public static class GatewayCatalog
{
    public static IReadOnlyList<Entry> All { get; } =
    [
        new(
            "simulator",
            [TenderDto.Card],
            "a URL"),
        new(
            "easypaisa",
            [TenderDto.EasyPaisa],
            "a store ID and a credit hash",
            NotBuilt: "The easypaisa driver is not in this build yet, so taking one now would only pretend to work."),
        new(
            "jazzcash_sandbox",
            [TenderDto.JazzCash],
            "a merchant ID and an integrity salt"),
        new(
            "jazzcash",
            [TenderDto.JazzCash],
            "a merchant ID and an integrity salt",
            NotBuilt: "The JazzCash driver is not in this build yet, so taking one now would only pretend to work."),
        new(
            "onebill",
            [TenderDto.Card],
            "a merchant ID and an API key",
            NotBuilt: "The OneBill driver is not in this build yet, so taking one now would only pretend to work."),
        new(
            "generic",
            [TenderDto.BankTransfer],
            "an endpoint URL",
            NotBuilt: "A generic driver is built and tested, but CONTRACTS.md still needs to name its partner; that is a decision rather than code, and it has to land first (see C.2)."),
    ];

    public static Entry? Find(string code) => All.FirstOrDefault(e => e.Code == code);

    /// <param name="NotBuilt">Why there is no driver yet; null when there is one.</param>
    public sealed record Entry(string Code, IReadOnlyList<TenderDto> Tenders, string Needs, string? NotBuilt = null);
}
