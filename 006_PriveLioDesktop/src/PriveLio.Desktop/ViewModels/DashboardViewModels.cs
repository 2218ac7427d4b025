using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

// One row of the Money list. `Link` is the screen to open for the row.
public sealed record MoneyRow(string Label, string Amount, string Tone, string Link);

// A payment-method tile in the sales-by-tender grid.
public sealed record TenderAmountRow(string Label, string Amount);

// One ranked line in Top products.
public sealed record TopItemRow(int Rank, string Name, string Sold, string Revenue);

// One setup step with its completion state, for the getting-started checklist.
public sealed record StepRow(DashboardStepDto Step, bool Done)
{
    public string Label => Step.Label;
    public string Hint => Step.Hint;
    public string Link => Step.Link;
    public bool Optional => Step.Optional;
}

// One line of recent activity: what happened, who did it, and when.
public sealed record ActivityRow(string Label, string Who, string When);
