using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A customer group as offered in a picker, with the text it is shown by.</summary>
public sealed record GroupChoice(CustomerGroupDto Dto, string Label);
