using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The questions a return to the supplier can raise: the balance check's warning, and a
/// manager's approval when the counter lacks the permission.</summary>
public static class SupplierReturnAsk
{
    // The permission a manager's approval answers to.
    public const string Permission = "supplier_return.approve";
    public const string ApprovalAction = "supplier_return";

    // The limit warning is the balance check's: accepting it sends the return through, recorded.
    public static bool IsWarning(ApiException ex) => ex.Code == "supplier_return.limit_warning";

    public static bool NeedsManager(ApiException ex) => ex.Code == "auth.permission_denied" && ex.Field("permission") == Permission;

    /// <summary>The balance check, in the till's own words — before anything is sent.</summary>
    public static Task<bool> ConfirmAsync(ShellViewModel shell, ApiException ex) =>
        shell.ShowDialogAsync(new CheckFirstDialogViewModel("Return to supplier: check before you go on", ex.Message, [],
            "Sending them back anyway is recorded on the return.", "Send them back"));

    /// <summary>Asks a manager to approve the return, sending the request without its approval id
    /// or warning acceptance. Null when they did not. The caller re-sends with the id.</summary>
    public static async Task<Guid?> ManagerAsync(ShellViewModel shell, StoreApi api, PostSupplierReturnRequest request, string what) =>
        (await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(ApprovalAction, [Permission], /* scope */ default,
            /* reason */ string.Empty,
            /* request */ null, /* returnRequest */ null, /* returnWsRequest */ null,
            /* printRequest */ null, /* targetId */ null, /* saleCreditApproval */ null, /* cashTransfer */ null, /* saleExpired */ null,
            request with { ApprovalId = null, AcceptLimitWarning = null },
            /* branchTransfer */ null, /* quickAddItem */ null, /* quickAddBarcode */ null), what))?.Id;
}

/// <summary>Same shape as <see cref="SupplierReturnAsk"/>, for a transfer between branches: no
/// warning of its own, only a manager's approval.</summary>
public static class BranchTransferAsk
{
    public const string Permission = "branch_transfer.approve";
    public const string ApprovalAction = "branch_transfer";

    public static bool NeedsManager(ApiException ex) => ex.Code == "auth.permission_denied" && ex.Field("permission") == Permission;

    /// <summary>Asks a manager to approve the transfer, sending the request without its approval
    /// id. Null when they did not. The caller re-sends with the id.</summary>
    public static async Task<Guid?> ManagerAsync(ShellViewModel shell, StoreApi api, DispatchBranchTransferRequest request, string what) =>
        (await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(ApprovalAction, [Permission], /* scope */ default,
            /* reason */ string.Empty,
            /* request */ null, /* returnRequest */ null, /* returnWsRequest */ null,
            /* printRequest */ null, /* targetId */ null, /* saleCreditApproval */ null, /* cashTransfer */ null, /* saleExpired */ null,
            /* supplierReturn */ null, request with { ApprovalId = null }, /* quickAddItem */ null, /* quickAddBarcode */ null), what))?.Id;
}
