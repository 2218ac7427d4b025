/*
 * Records a sale's payments and checks them inside the sale's write. TakePaymentsAsync turns each
 * request payment into a SalePayment, claiming any online payment intent. It checks that each
 * tender is switched on and has a reference where one is required, and freezes a money account per
 * payment. It then checks that the payments equal the bill, works out change, and tests any
 * advance or on-account use against the customer's balances and khata rules. It returns the
 * account code chosen for each payment id, which PostAsync debits in the journal, plus any credit
 * approval used.
 */
using PriveLio.Application.Identity;
using PriveLio.Application.Parties;
using PriveLio.Application.Payments;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Trade;

public sealed partial class SaleService
{
  public async Task<(Dictionary<Guid, string> paymentAccounts, ApprovalUse? approval)>
    TakePaymentsAsync(PostSaleRequest r, Sale sale, Actor actor, StoreSettings settings, Customer? customer, DateOnly today, CancellationToken ct)
  {
    ApprovalUse? approval = null;

    // Charge what the guest paid. An online payment is claimed here, inside the
    // sale's transaction, so it cannot be on two sales.
    var online = new List<(SalePayment Payment, Guid? AccountId, int Index, PaymentIntent? Intent)>();
    // online collects every kept payment, not only online ones, with the account asked for, its
    // request index and any intent.
    var claimIndex = 0;
    var claimed = new HashSet<Guid>();
    var inputs = (r.Payments ?? Array.Empty<PaymentInput>()).GetEnumerator();
    using (inputs)
      while (inputs.MoveNext())
      {
        var pay = inputs.Current;
        // The index counts skipped inputs too, so error keys match request positions: with a zero
        // cash line and then a card, the card is payments[1].
        var index = claimIndex++;
        Money.NonNegative(pay.Amount, "payment");
        // A zero payment with no intent is dropped; a zero one carrying an intent still goes on to
        // be claimed.
        if (pay is { Amount: 0, PaymentIntentId: null })
          continue;
        var row = new SalePayment
        {
          Id = Ids.New(),
          SaleId = sale.Id,
          Tender = (Tender)pay.Tender,
          Amount = pay.Amount,
          Reference = string.IsNullOrWhiteSpace(pay.Reference) ? null : pay.Reference.Trim(),
          Status = PaymentStatus.Recorded,
        };
        PaymentIntent? intent = null;
        if (pay.PaymentIntentId is { } intentId)
        {
          // The same intent appearing twice on one bill is refused before the second claim is
          // tried.
          if (!claimed.Add(intentId))
            throw new ConflictException("payment_intent.used", "The same online payment is on this bill twice.", new Dictionary<string, object?>
            {
              [$"payments[{index}].paymentIntentId"] = intentId,
            });

          // Claiming checks the intent against this tender, amount and command id. The returned
          // intent then gives the payment its reference and provider, and is linked to this sale
          // and payment.
          intent = await PaymentIntentService.ClaimAsync(
              db, actor.TenantId, intentId, pay.Tender, pay.Amount,
              r.CommandId, $"payments[{index}].paymentIntentId", ct);
          // The request may leave the account out or repeat the intent's own account; any other
          // account is refused.
          if (pay.MoneyAccountId is { } chosen && chosen != intent.MoneyAccountId)
            throw new DomainException("payment_intent.account_mismatch",
              "An online payment goes to the account it was started with; leave the account out.",
              new Dictionary<string, object?> { [$"payments[{index}].moneyAccountId"] = chosen });
          row.Reference = intent.ProviderReference;
          row.PaymentIntentId = intent.Id;
          row.GatewayProvider = intent.Provider;
          intent.SaleId = sale.Id;
          intent.SalePaymentId = row.Id;
          intent.UpdatedAtUtc = clock.UtcNow;
          intent.Version++;
        }
        sale.Payments.Add(row);
        online.Add((row, pay.MoneyAccountId, index, intent));
      }

    // The shop's payment switches, checked once against the settings.
    var payments = ShopSettingsService.PaymentsOf(settings, null);
    foreach (var pay in sale.Payments)
    {
      var tender = pay.Tender;
      var key = Snake(pay.Tender);
      if (!payments.Takes((TenderDto)tender))
        throw new DomainException("payment.tender_disabled",
          $"{Tenders.Label(tender)} is switched off for this shop (Settings › Payments). Choose another way to pay.",
          new Dictionary<string, object?> { ["tender"] = key });
      // A reference is needed only where the shop's setting for that tender says so. A blank one
      // was stored as null above, so it fails here.
      if (payments.For((TenderDto)tender).ReferenceRequired && pay.Reference is null)
        throw new DomainException("payment.reference_required",
          $"Enter the {Tenders.Label(tender)} reference (the transaction ID or slip number) for this payment.",
          new Dictionary<string, object?> { ["tender"] = key });
    }

    // Where each tender's money goes, chosen and frozen on the line now. An online
    // payment keeps the account it was started with and its gross goes to 1040.
    var accountCodes = new Dictionary<Guid, string>();
    foreach (var (pay, accountId, index, intent) in online)
    {
      // A plain payment's account is chosen from its tender and any account the request named. An
      // intent's account is the one it was started with.
      var account = intent is null
        ? await moneyAccounts.ChooseAsync(actor.TenantId, pay.Tender, accountId, ct, null,
            $"payments[{index}].moneyAccountId")
        : await moneyAccounts.OfIntentAsync(actor.TenantId, pay.Tender, intent.MoneyAccountId, ct);
      pay.MoneyAccountId = account.MoneyAccountId;
      pay.MoneyAccountName = account.Name;
      accountCodes[pay.Id] = account.AccountCode;
      // For an intent, the code is then overwritten with 1040, and the same code is stored on the
      // intent.
      if (intent is not null)
      {
        accountCodes[pay.Id] = "1040";
        intent.GrossAccountCode = "1040";
      }
    }

    // Headline tenders add up to the bill.
    var paid = sale.Payments.Sum(p => p.Amount);
    // Payments must match the bill exactly: 1000 cash and 200 card against a 1250 total is
    // refused.
    if (paid != sale.Total)
      throw new DomainException("payment.mismatch", $"Payments add up to {Money.Format(paid)} but the bill is {Money.Format(sale.Total)}.",
        new Dictionary<string, object?> { ["total"] = sale.Total, ["paid"] = paid });
    var cashDue = sale.Payments.Where(p => p.Tender == Tender.Cash).Sum(p => p.Amount);
    Money.NonNegative(r.CashTendered, "cash tendered");
    // Nothing given means the cash handed over equals the cash payment.
    var tendered = r.CashTendered == 0 ? cashDue : r.CashTendered;
    // With 850 due in cash, nothing entered means 850 handed over and no change; 1000 gives 150
    // change, and 800 is refused.
    if (tendered < cashDue)
      throw new DomainException("payment.tendered_short", "The cash handed over is less than the cash payment.");
    sale.CashTendered = tendered;
    sale.ChangeGiven = tendered - cashDue;

    // The advance the customer put on account buys this bill; its balance is checked
    // again here, inside the sale's transaction.
    var advance = sale.Payments.Where(p => p.Tender == Tender.Advance).Sum(p => p.Amount);
    if (advance > 0)
    {
      if (customer is null)
        throw new DomainException("advance.customer_required", "Choose the customer whose advance pays this bill.");
      // The available advance is the customer's 2100 balance with its sign flipped, so a balance
      // of -3000 allows up to 3000, and a bill taking 3500 is refused.
      var available = -await ledger.PartyBalanceAsync("2100", customer.Id, ct);
      if (advance > available)
        throw new DomainException("advance.insufficient",
          $"{customer.Name} has Rs {Money.Format(available)} of advance left; this bill takes Rs {Money.Format(advance)} from it.",
          new Dictionary<string, object?> { ["available"] = available, ["requested"] = advance });
    }

    // Money placed on the customer's khata. Only a customer sale may land on account.
    sale.OnAccountAmount = sale.Payments.Where(p => p.Tender == Tender.OnAccount).Sum(p => p.Amount);
    string? overrideResult = null, overrideBy = null;
    if (sale.OnAccountAmount > 0)
    {
      // Any amount on account needs the sale.on_account right and a customer. A customer whose
      // credit limit is null is refused outright, while a limit of 0 still goes on to the khata
      // rules.
      actor.Require("sale.on_account");
      if (customer is null)
        throw new DomainException("credit.customer_required", "Choose the customer whose account (khata) this goes on.");
      var credit = await CustomerGroupService.CreditAsync(db, customer, ct);
      decimal limit = credit.Limit ?? 0m;
      if (credit.Limit is null)
        throw new DomainException("credit.not_allowed",
          $"{customer.Name} has no credit limit, so on-account sales are not allowed.");
      var balance = await ledger.PartyBalanceAsync("1100", customer.Id, ct);
      // KhataRules weighs the amount against the customer's 1100 balance, the shop's khata
      // settings, the credit and today's date. It names a rule and, for block, what blocked it.
      var khata = await KhataRules.CheckAsync(db, actor.TenantId, customer, sale.OnAccountAmount,
        ShopSettingsService.KhataOf(settings), today, ct,
        balance, credit);

      // block always throws, worded for an over-limit or an overdue case according to BlockedBy.
      if (khata.Rule == "block")
        throw khata.BlockedBy == "over_limit"
          ? new DomainException("credit.limit_exceeded", $"{khata.Words} This shop does not put a bill over the limit on khata.", khata.Details())
          : new DomainException("credit.overdue", $"{khata.Words} This shop puts no new bill on khata until the old one is paid.", khata.Details());
      // Under approval, a user without sale.credit_override needs a stored approval whose approver
      // has that right; the bill is then marked approved by the approver.
      if (khata.Rule == "approval" && !actor.Can("sale.credit_override"))
      {
        approval = await approvals.UseAsync(actor, r.CreditApprovalId, "sale_credit",
            ApprovalSubjects.SaleCredit(r.CommandId, customer.Id, sale.OnAccountAmount), ct);
        if (approval is not null && approval.Actor.Can("sale.credit_override"))
        {
          overrideResult = "approved";
          overrideBy = approval.ApproverName;
        }
        else
          throw new PermissionDeniedException("sale.credit_override",
            $"{khata.Words} A manager can approve this bill.", khata.Details());
      }
      else if (khata.Rule is "approval" or "warn")
      {
        // This branch runs for warn, and for approval when the user holds sale.credit_override.
        // The request must accept the warning, and the bill is marked warned by the user.
        if (r.AcceptCreditWarning != true)
          throw new DomainException("credit.warning", $"{khata.Words} Put it on khata anyway?", khata.Details());
        overrideResult = "warned";
        overrideBy = actor.StaffName;
      }
      // Only an approved or warned bill gets the override fields and an audit entry; other rules
      // leave them unset.
      var overridden = overrideResult is not null;
      if (overridden)
      {
        sale.KhataOverride = overrideResult; sale.KhataOverrideBy = overrideBy;
        sale.KhataLimit = limit; sale.KhataOverLimitBy = khata.OverBy;
        sale.KhataOverdueDays = khata.OverdueDays;
        audit.Record(actor, actor.TenantId, "sale.credit_override", "sale", sale.Id,
          null, new {
            result = overrideResult, by = overrideBy, party = customer.Name, balance = khata.Balance, khataLimit = khata.Limit,
            amount = sale.OnAccountAmount, overLimitBy = khata.OverBy, overdueDays = khata.OverdueDays, allowedDays = khata.AllowedDays,
          }, khata.Words);
      }
      // The balance after is the 1100 balance plus this bill's on-account amount: 4000 owed plus
      // 1500 gives 5500.
      sale.CustomerBalanceAfter = balance + sale.OnAccountAmount;
    }
    // Every kept payment has an entry in the returned codes, and PostAsync relies on that for its
    // journal debits.
    return (accountCodes, approval);
  }
}
