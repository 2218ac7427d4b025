namespace PriveLio.Desktop.ViewModels;

/// <summary>One staff row of the store-wide PC access view: a person, their role and the one line that says where they may sign
/// in.</summary>
public sealed record PersonPcSummaryRow(Guid StaffId, string Name, string Role, string Summary);
