using PriveLio.Application.Parties;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// A manager's approval. A cashier who may not do something alone names a manager, the
/// manager enters their PIN at the till, and the approval is recorded for that one action
/// and what it is about.
///
/// An approval lasts {@link Lifetime}, can be used once, only by the person who asked for
/// it, and only for the action and subject it was given for: the caller passes both to
/// `UseAsync`, which checks them, so one approval cannot be spent on something else.
/// </summary>
public sealed class ApprovalService
{
    /// <summary>
    /// How long a manager's approval lasts once they give it: long enough for the cashier
    /// to finish at the till, not so long that an old approval is used for another sale.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;
    private readonly PinService pins;
    private readonly DiscountLimitService limits;

    public ApprovalService(
        IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, PinService pins, DiscountLimitService limits)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.pins = pins;
        this.limits = limits;
    }

    /// <summary>
    /// Who may approve this: the other active staff with a PIN who hold the permissions
    /// the request asks for and, when a sale carries a discount, a discount limit that
    /// covers it, because that is the rule the approval itself is later checked against.
    /// </summary>
    public async Task<IReadOnlyList<ApproverDto>> ApproversAsync(
        Actor actor, string action, string? permission, CancellationToken ct, decimal? discountPercent = null)
    {
        var lendable = ApprovalActions.Lendable(action) ?? throw BadAction();
        RequireBase(actor, action);

        if (permission is not null && !lendable.Contains(permission))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["permission"] = $"A {action.Replace('_', ' ')} can be approved for {string.Join(" or ", lendable)} only." });
        }

        var wanted = permission is null
            ? lendable.Where(p => !actor.Can(p)).ToHashSet()
            : new HashSet<string> { permission };
        var discount = action == "sale" && discountPercent is > 0 ? discountPercent : null;
        if (discount is not null)
        {
            wanted.Add("sale.price_override");
        }

        var now = clock.UtcNow;
        var held = await RoleGrants.AllAsync(db, actor.TenantId, ct);
        var staff = await db.Staff.AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId && s.IsActive && s.PinHash != null && s.Id != actor.StaffId)
            .ToListAsync(ct);

        var covering = new HashSet<Guid>();
        foreach (var s in staff)
        {
            if (discount is not { } pct ||
                DiscountLimitService.Covers(await limits.LimitAsync(actor.TenantId, s.Role, ct), pct, 100))
            {
                covering.Add(s.Id);
            }
        }

        return staff
            .Where(s => wanted.All(held(s.Role).Contains) && covering.Contains(s.Id))
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(s => new ApproverDto(
                s.Id, s.DisplayName, PinService.Initials(s.DisplayName), s.Role.ToString().ToLowerInvariant(),
                s.PinLockedUntilUtc is { } until && until > now))
            .ToList();
    }

    /// <summary>
    /// Records a named manager's approval, given with their PIN, for the permissions the
    /// request asks for. What it is about is worked out here from the request itself, so
    /// a manager is never asked for one thing while signing something else; the consuming
    /// command asks {@link UseAsync} for the same subject.
    /// </summary>
    public async Task<ApprovalDto> CreateAsync(Actor actor, CreateApprovalRequest r, CancellationToken ct)
    {
        var lendable = ApprovalActions.Lendable(r.Action) ?? throw BadAction();
        RequireBase(actor, r.Action);

        var asked = (r.Permissions ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct()
            .ToList();
        if (asked.Count == 0 || asked.Any(p => !lendable.Contains(p)))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["permissions"] = $"A {r.Action.Replace('_', ' ')} can be approved for {string.Join(" or ", lendable)} only." });
        }

        // Nothing to approve when the asker holds every permission asked for and their own
        // discount limit covers the largest discount on the bill.
        var discount = r.Action == "sale" && asked.Contains("sale.price_override")
            ? r.Sale?.Lines.Select(l => l.DiscountPercent ?? 0).DefaultIfEmpty(0).Max() ?? 0
            : 0;
        var cap = discount > 0 ? await limits.LimitAsync(actor.TenantId, actor.Role, ct) : null;
        if (asked.All(actor.Can) && DiscountLimitService.Covers(cap, discount, 100))
        {
            throw new DomainException("approval.not_needed",
                "You may do this yourself; no manager's approval is needed.", null);
        }

        // What the grant is about, and the wording the manager and the audit trail see.
        var (subject, wanting) = await SubjectAsync(actor, r, ct);

        var approver = await db.Staff.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == r.ApproverId && s.TenantId == actor.TenantId && s.IsActive, ct)
            ?? throw new DomainException("approval.unknown_approver",
                "Choose who approves from the list.", new Dictionary<string, object> { ["approverId"] = "Choose who approves." });

        if (approver.Id == actor.StaffId)
        {
            throw new DomainException("approval.self",
                "Someone else must approve this: choose another manager.",
                new Dictionary<string, object> { ["approverId"] = "Choose someone else." });
        }

        // The approver must hold every permission asked for.
        var heldBy = await RoleGrants.HeldAsync(db, actor.TenantId, approver.Role, ct);
        if (!asked.All(heldBy.Contains))
        {
            throw new DomainException("approval.not_allowed",
                $"{approver.DisplayName} may not approve this.",
                new Dictionary<string, object> { ["approverId"] = $"{approver.DisplayName} may not approve this." });
        }

        // And the approver's own discount limit must cover the discount on the bill.
        if (discount > 0 && await limits.LimitAsync(actor.TenantId, approver.Role, ct) is { } limit && discount > limit)
        {
            throw new DomainException("approval.not_allowed",
                $"{approver.DisplayName} may approve discounts up to {limit:0.##} %; this bill has {discount:0.##} % off a line. Ask someone whose limit covers it.",
                new Dictionary<string, object>
                {
                    ["approverId"] = $"{approver.DisplayName} may approve up to {limit:0.##} % off.",
                    ["limit"] = limit,
                });
        }

        await pins.VerifyAsync(approver, r.Pin, ct);

        var now = clock.UtcNow;
        var approval = new ManagerApproval
        {
            Id = Ids.New(),
            TenantId = actor.TenantId,
            Action = r.Action,
            Permissions = string.Join(' ', asked),
            Subject = subject,
            Summary = wanting,
            RequestedByStaffId = actor.StaffId,
            RequestedByName = actor.StaffName,
            ApprovedByStaffId = approver.Id,
            ApprovedByName = approver.DisplayName,
            CreatedAtUtc = now,
            ExpiresAtUtc = now + Lifetime,
        };

        await uow.WriteAsync<bool>(async () =>
        {
            db.ManagerApprovals.Add(approval);
            audit.Record(actor, actor.TenantId, "approval.granted", "manager_approval", approval.Id,
                after: new { approval.Action, asked, approver = approver.DisplayName, approverId = approver.Id, requestedBy = actor.StaffName, summary = approval.Summary });
            return true;
        }, ct);

        return new ApprovalDto(approval.Id, approval.Action, asked, approver.Id,
            approver.DisplayName, approval.ExpiresAtUtc, wanting);
    }

    /// <summary>
    /// The actor a command would run as with this approval, without using it up; the
    /// actor unchanged when no approval is given.
    /// </summary>
    public async Task<Actor> PreviewAsync(
        Actor actor, Guid? approvalId, string action, string subject, CancellationToken ct)
    {
        return approvalId is { } id
            ? (await CheckAsync(actor, id, action, subject, false, ct)).Actor
            : actor;
    }

    /// <summary>What an approval would give, checked but not used up; `null` when no
    /// approval is given.</summary>
    public async Task<ApprovalUse?> PreviewUseAsync(
        Actor actor, Guid? approvalId, string action, string subject, CancellationToken ct)
    {
        return approvalId is { } id ? await CheckAsync(actor, id, action, subject, false, ct) : null;
    }

    /// <summary>
    /// The proof a consuming command asks for with an approval id: checks the approval is
    /// a manager's unused word about this action and this subject, and hands back the
    /// actor the command then runs as. The subject is the one {@link SubjectAsync} worked
    /// out when the approval was recorded.
    /// </summary>
    public async Task<ApprovalUse?> UseAsync(
        Actor actor, Guid? approvalId, string action, string subject, CancellationToken ct)
    {
        return approvalId is { } id ? await CheckAsync(actor, id, action, subject, true, ct) : null;
    }

    /// <summary>The shared check behind previewing an approval and using one.</summary>
    private async Task<ApprovalUse> CheckAsync(
        Actor actor, Guid id, string action, string subject, bool tracked, CancellationToken ct)
    {
        var select = db.ManagerApprovals
            .Where(a => a.Id == id && a.TenantId == actor.TenantId);
        var approval = await (tracked ? select : select.AsNoTracking()).SingleOrDefaultAsync(ct);

        if (approval is null || approval.RequestedByStaffId != actor.StaffId || approval.Action != action)
        {
            throw new DomainException("approval.invalid",
                "This approval is not for this. Ask a manager to approve it again.");
        }

        if (approval.UsedAtUtc is not null)
        {
            throw new DomainException("approval.used",
                "That approval was already used. Ask a manager to approve this again.");
        }

        if (approval.ExpiresAtUtc <= clock.UtcNow)
        {
            throw new DomainException("approval.expired", "The manager's approval has run out. Ask again.");
        }

        if (!string.Equals(approval.Subject, subject, StringComparison.Ordinal))
        {
            throw new DomainException("approval.mismatch", action == "sale"
                ? "The bill changed after the manager approved it. Ask the manager to approve it again."
                : "This is not what the manager approved. Ask the manager to approve it again.");
        }

        // An approver deactivated since, or whose role no longer holds what was granted,
        // takes the approval's authority with them: today's role is what counts.
        var approver = await db.Staff.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == approval.ApprovedByStaffId && s.IsActive, ct);
        var granted = approval.Permissions.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (approver is null || !granted.All((await RoleGrants.HeldAsync(db, actor.TenantId, approver.Role, ct)).Contains))
        {
            throw new DomainException("approval.withdrawn",
                $"{approval.ApprovedByName} can no longer approve this. Ask another manager.");
        }

        var approved = new LentPermissions(actor.Permissions, granted);
        var borrowing = actor with { Permissions = approved };
        return new ApprovalUse(borrowing, approved, approval, audit, clock)
        {
            ApproverRole = approver.Role,
            ApproverLimit = await limits.LimitAsync(actor.TenantId, approver.Role, ct),
        };
    }

    /// <summary>The first used approval recorded against a document, other than a
    /// `sale_credit` one, as a note for the document; `null` when there is none.</summary>
    public static async Task<ApprovalNoteDto?> NoteAsync(
        IStoreDb db, string documentType, Guid documentId, CancellationToken ct)
    {
        var approval = await db.ManagerApprovals.AsNoTracking()
            .Where(x => x.DocumentType == documentType && x.DocumentId == documentId
                && x.UsedAtUtc != null && x.Action != "sale_credit")
            .OrderBy(x => x.UsedAtUtc)
            .FirstOrDefaultAsync(ct);

        return approval is null
            ? null
            : new ApprovalNoteDto(approval.ApprovedByName, approval.RequestedByName,
                approval.Permissions.Split(' ', StringSplitOptions.RemoveEmptyEntries), approval.UsedAtUtc!.Value);
    }

    /// <summary>What the asker must hold themselves before asking for an approval of this action.</summary>
    private static void RequireBase(Actor actor, string action)
    {
        switch (action)
        {
            case "sale":
                actor.Require("sale.post");
                return;
            case "return":
            case "return_without_bill":
                actor.RequireAny(new[] { "sale.post", "sale.return" });
                return;
            case "held_bill_discard":
                actor.Require("sale.post");
                return;
            case "sale_credit":
                actor.Require("sale.post");
                actor.Require("sale.on_account");
                return;
            case "cash_move":
                actor.Require("expense.post");
                return;
            case "sale_expired":
                actor.Require("sale.post");
                return;
            case "supplier_return":
                actor.Require("supplier_return.post");
                return;
            case "branch_transfer":
                actor.Require("stock.adjust");
                return;
            case "catalog_quick_add":
                actor.Require("sale.post");
                return;
            default:
                actor.RequireAny(new[] { "sale.post", "reports.view", "purchase.post" });
                return;
        }
    }

    /// <summary>
    /// What a manager signs for: the subject the consuming command checks, and the words
    /// the manager and the audit trail see, both worked out from the request itself.
    /// </summary>
    private async Task<(string Subject, string Wanting)> SubjectAsync(
        Actor actor, CreateApprovalRequest r, CancellationToken ct)
    {
        switch (r.Action)
        {
            case "sale":
            {
                // The terms the bill is priced on: which items, which tier and whose bill,
                // with each changed price or discount named in the wording.
                var sale = r.Sale ?? throw NothingToApprove();
                if (sale.Lines is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                var lines = await NamesAsync(sale.Lines.Select(l => l.ProductId), ct);
                var details = sale.Lines
                    .Where(l => l.ManualPrice is not null || l.DiscountPercent is not null || l.DiscountAmount is > 0)
                    .Select(l => $"{(lines.GetValueOrDefault(l.ProductId, "an item"))}: {(l.ManualPrice is { } premium
                        ? $"price Rs {premium:#,##0.00}"
                        : l.DiscountPercent is { } percent ? $"{percent:0.##}% off" : $"Rs {l.DiscountAmount:#,##0.00} off")}")
                    .ToList();
                return (ApprovalSubjects.Sale(sale.CustomerId, sale.PriceTier, sale.Lines),
                    $"A bill of {Items(sale.Lines.Count)}"
                    + (details.Count > 0 ? $" ({string.Join("; ", details)})" : string.Empty));
            }

            case "return":
            {
                var ret = r.Return ?? throw NothingToApprove();
                if (ret.Lines is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                var sale = await db.Sales.AsNoTracking()
                    .Where(s => s.Id == ret.SaleId && s.TenantId == actor.TenantId)
                    .Select(s => s.Number)
                    .SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Sale", ret.SaleId);

                return (ApprovalSubjects.Return(ret.SaleId, ret.RefundTender, ret.Lines),
                    $"A return of {Items(ret.Lines.Count)} against {sale}");
            }

            case "return_without_bill":
            {
                var ret = r.ReturnWithoutBill ?? throw NothingToApprove();
                if (ret.Lines is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                var lines = await NamesAsync(ret.Lines.Select(l => l.ProductId), ct);
                return (ApprovalSubjects.ReturnWithoutBill(ret.CustomerId, ret.RefundTender, ret.Lines),
                    $"A return without a bill: {string.Join(", ",
                        ret.Lines.Select(l => $"{(lines.GetValueOrDefault(l.ProductId, "an item"))} × {l.Qty:0.###}"))}");
            }

            case "reprint":
            {
                var print = r.Reprint ?? throw NothingToApprove();
                var title = print.DocumentType switch
                {
                    "sale" => await db.Sales.AsNoTracking()
                        .Where(s => s.Id == print.DocumentId && s.TenantId == actor.TenantId)
                        .Select(s => s.Number).SingleOrDefaultAsync(ct),
                    "sale_return" => await db.SaleReturns.AsNoTracking()
                        .Where(s => s.Id == print.DocumentId && s.TenantId == actor.TenantId)
                        .Select(s => s.Number).SingleOrDefaultAsync(ct),
                    _ => print.DocumentType,
                } ?? throw new NotFoundException(print.DocumentType, print.DocumentId);

                return (ApprovalSubjects.Reprint(print.DocumentType, print.DocumentId),
                    $"A copy of {title}");
            }

            case "held_bill_discard":
            {
                // The bill's version is part of the subject, so a bill changed after the
                // manager's word cannot be discarded on it.
                var bill = r.HeldBillId is { } id
                    ? await db.HeldBills.AsNoTracking()
                          .Where(h => h.Id == id && h.TenantId == actor.TenantId)
                          .SingleOrDefaultAsync(ct)
                      ?? throw new NotFoundException("HeldBill", id)
                    : throw NothingToApprove();

                return (ApprovalSubjects.HeldBillDiscard(bill.Id, bill.Version),
                    $"Discard the held bill of {Items(bill.LineCount)}"
                    + (bill.Value is { } value ? $", Rs {value:#,##0.00}" : string.Empty)
                    + $" held by {bill.HeldByName}"
                    + (bill.Note is null ? string.Empty : $" ({bill.Note})"));
            }

            case "sale_credit":
            {
                // Whose khata goes up, and by how much, is what the manager signs for.
                var credit = r.SaleCredit ?? throw NothingToApprove();
                var customer = await db.Customers.AsNoTracking()
                    .Where(c => c.Id == credit.CustomerId && c.TenantId == actor.TenantId)
                    .SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Customer", credit.CustomerId);

                Money.Exact(credit.OnAccount, "amount on account");
                if (credit.OnAccount <= 0)
                {
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object>
                        {
                            ["saleCredit.onAccount"] = "Send the amount this bill puts on khata.",
                        });
                }

                // The reasons the khata limit would stop this, worded as the till shows them.
                var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
                var result = await KhataRules.CheckAsync(db, actor.TenantId, customer, credit.OnAccount,
                    ShopSettingsService.KhataOf(store), clock.BusinessDate(clock.UtcNow), ct);
                var limit = result.Reasons.Count > 0
                    ? result.Words
                    : $"{customer.Name}: Rs {credit.OnAccount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} on khata";

                return (ApprovalSubjects.SaleCredit(credit.CommandId, customer.Id, credit.OnAccount), limit);
            }

            case "cash_move":
            {
                var move = r.CashTransfer ?? throw NothingToApprove();
                var (verb, transfer) = move.Kind switch
                {
                    "deposit" => ("Cash from the drawer into", false),
                    "withdrawal" => ("Cash into the drawer from", false),
                    "transfer" => ("Moved between the shop's accounts:", true),
                    _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object>
                        {
                            ["cashTransfer.kind"] = "Choose a deposit, a withdrawal or a transfer.",
                        }),
                };

                var accounts = await db.MoneyAccounts.AsNoTracking()
                    .Where(a => a.TenantId == actor.TenantId)
                    .ToListAsync(ct);
                var legs = transfer
                    ? $"{verb} {Account(move.MoneyAccountId)} to {Account(move.ToMoneyAccountId)}"
                    : $"{verb} {Account(move.MoneyAccountId)}";

                return (ApprovalSubjects.CashMove(move),
                    $"Rs {move.Amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)}. {legs}");

                // An account by its kind and number; one the shop does not know is "the bank".
                string Account(Guid? id)
                {
                    var account = accounts.FirstOrDefault(a => a.Id == id);
                    return account is null ? "the bank" : MoneyAccountKinds.Label(account.Name, account.Number);
                }
            }

            case "sale_expired":
            {
                var sale = r.SaleExpired ?? throw NothingToApprove();
                if (sale.ProductIds is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                // What is past its date: the batches at the shop's default location, as of
                // today's business date. Working it out here keeps the wording honest.
                var products = await db.Products.AsNoTracking()
                    .Where(p => p.TenantId == actor.TenantId)
                    .Include(p => p.Units)
                    .Where(p => sale.ProductIds.Contains(p.Id))
                    .ToListAsync(ct);
                var location = await db.StoreSettings.AsNoTracking()
                    .Select(s => s.DefaultLocationId)
                    .SingleAsync(ct);
                var expired = await ExpiryRules.ExpiredAsync(
                    db, products, clock.BusinessDate(clock.UtcNow), ct, location);

                return (ApprovalSubjects.SaleExpired(sale.CommandId, sale.ProductIds),
                    expired.Count > 0
                        ? $"A bill with expired stock. {ExpiryRules.Words(expired)}"
                        : $"A bill with {Items(sale.ProductIds.Count)} that had expired stock");
            }

            case "supplier_return":
            {
                var sent = r.SupplierReturn ?? throw NothingToApprove();
                if (sent.Lines is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                var supplier = await db.Suppliers.AsNoTracking()
                    .Where(s => s.Id == sent.SupplierId && s.TenantId == actor.TenantId)
                    .Select(s => s.Name)
                    .SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Supplier", sent.SupplierId);
                var lines = await NamesAsync(sent.Lines.Select(l => l.ProductId), ct);

                return (ApprovalSubjects.SupplierReturn(sent),
                    $"A return to {supplier}: {string.Join(", ",
                        sent.Lines.Select(l => $"{(lines.GetValueOrDefault(l.ProductId, "an item"))} × {l.Qty:0.###}"))}");
            }

            case "branch_transfer":
            {
                // Goods leaving for another branch, named with the branch and each line.
                var sent = r.BranchTransfer ?? throw NothingToApprove();
                if (sent.Lines is not { Count: > 0 })
                {
                    throw NothingToApprove();
                }

                var branch = await db.PeerBranches.AsNoTracking()
                    .Where(b => b.CloudBranchId == sent.ToCloudBranchId)
                    .Select(b => b.Name + " (" + b.Code + ")")
                    .SingleOrDefaultAsync(ct)
                    ?? throw new DomainException("branch_transfer.unknown_branch",
                        "That branch is not known here yet. Sync with PriveLio Cloud first.");
                var lines = await NamesAsync(sent.Lines.Select(l => l.ProductId), ct);

                return (ApprovalSubjects.BranchTransfer(sent),
                    $"Goods to {branch}: {string.Join(", ",
                        sent.Lines.Select(l => $"{(lines.GetValueOrDefault(l.ProductId, "an item"))} × {l.Qty:0.###}"))}");
            }

            case "catalog_quick_add":
            {
                // A new item is named by everything said about it: its barcode, name,
                // price, unit, category and any opening stock.
                var item = r.QuickAdd;
                if (item is not null)
                {
                    var unit = item.Unit?.Trim().ToLowerInvariant() switch
                    {
                        "kg" => "a kg, sold loose",
                        "service" => "a service (no stock)",
                        "pack" when item.Pack is { } p =>
                            $"a {(string.IsNullOrWhiteSpace(p.Name) ? p.Code?.Trim() : p.Name.Trim())} of {p.Pieces.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} pieces",
                        _ => "a piece",
                    };

                    return (ApprovalSubjects.QuickAdd(item),
                        $"Add \"{item.Name?.Trim()}\" at the till: barcode {item.Barcode?.Trim()}, " +
                        $"Rs {item.Price.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} {unit}" +
                        (string.IsNullOrWhiteSpace(item.Category) ? string.Empty : $", {item.Category.Trim()}") +
                        (item.Stock is { } opening
                            ? $"; {opening.Qty.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture)} on hand at Rs " +
                              $"{(opening.UnitCost ?? 0).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture)} each (opening stock)"
                            : string.Empty));
                }

                // Otherwise another barcode for a product already in the catalog.
                var barcode = r.QuickAddBarcode ?? throw NothingToApprove();
                var product = await db.Products.AsNoTracking()
                    .Where(p => p.Id == barcode.ProductId)
                    .Select(p => new { p.Title, p.Sku })
                    .SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Product", barcode.ProductId);
                var barcodeUnit = await db.ProductUnits.AsNoTracking()
                    .Where(u => u.Id == barcode.UnitId && u.ProductId == barcode.ProductId)
                    .Select(u => u.Name)
                    .SingleOrDefaultAsync(ct)
                    ?? throw new DomainException("uom.unknown", "That unit does not belong to this item.");

                return (ApprovalSubjects.QuickAddBarcode(barcode),
                    $"Add barcode {barcode.Barcode?.Trim()} at the till to {product.Title} ({product.Sku}), for {barcodeUnit}");
            }

            default:
                throw NothingToApprove();
        }
    }

    private async Task<Dictionary<Guid, string>> NamesAsync(IEnumerable<Guid> productIds, CancellationToken ct)
    {
        var ids = productIds.Distinct().ToList();
        return await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Title, ct);
    }

    internal static string Items(int count) => count == 1 ? "1 item" : $"{count} items";

    private static DomainException NothingToApprove() => new("validation.failed",
        "Please correct the highlighted fields.",
        new Dictionary<string, object> { ["action"] = "Send what is to be approved with the request." });

    private static DomainException BadAction() => new("validation.failed",
        "Please correct the highlighted fields.",
        new Dictionary<string, object> { ["action"] = "Use sale, return, return_without_bill, reprint, held_bill_discard, sale_credit, cash_move, sale_expired, supplier_return, branch_transfer or catalog_quick_add." });
}
