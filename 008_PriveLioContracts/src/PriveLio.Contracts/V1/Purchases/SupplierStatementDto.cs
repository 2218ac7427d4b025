namespace PriveLio.Contracts.V1;

/// <summary>
/// ONE unified supplier statement — a running ledger with the Urdu money
/// words alongside every amount.
/// A statement is a <b>ledger</b>, not a list of documents: the running
/// balance marches through every event, and a payment reduces it
/// whenever it lands. It is one running amount that only the statement
/// cut-off date affects. Both sides carry every document number, and
/// both sides carry the PKR gross alongside any foreign-currency figure.
/// Three kinds of line:
/// <list type="bullet">
/// <item>a purchase INVOICE — the payment obligation, because a
/// supplier invoice obliges the business to pay;</item>
/// <item>a CLAIM — a return to the supplier or the owner's claim — a
/// commitment the supplier owes but has NOT yet paid, with its own credit
/// line in either currency; draw-downs and write-offs settle them;</item>
/// <item>a CASH PAYMENT made to the supplier.</item>
/// </list>
/// Invoice and cash payment stay separate lines (never merged). The closing
/// balance is recomputed on the server against the same shared anchor date
/// as everything else (<see cref="Today"/>). A negative balance is an advance.
/// Symmetric to <see cref="CustomerStatementDto"/>:
/// a READ-ONLY, format-RESOLVED contract; format data lives on the
/// server and the pages carry none of it.
/// </summary>
/// <param name="SupplierId">The supplier the statement is about.</param>
/// <param name="SupplierName">The supplier's name.</param>
/// <param name="ContactPerson">The supplier's contact person, when one is on file.</param>
/// <param name="Phone">The phone, when one is on file.</param>
/// <param name="Address">The address, when one is on file.</param>
/// <param name="Ntn">The NTN, when one is on file.</param>
/// <param name="From">Start of the activity period; null opens at the beginning.</param>
/// <param name="To">End of the period; null reaches to now.</param>
/// <param name="Today">
/// The anchor date for due-date counting, exposed so a page and its printed
/// document anchor one date between them.
/// </param>
/// <param name="OpeningBalance">The running balance taken over from before the period.</param>
/// <param name="Lines">The dated figure lines, oldest first.</param>
/// <param name="TotalCharges">Sum of the charge lines (invoices placed).</param>
/// <param name="TotalCredits">Sum of the credit lines (cash payments and drawn-down commitments, gross).</param>
/// <param name="ClosingBalance">
/// The headline closing balance, running on the opening balance. Positive is
/// payable (still owed); negative is an advance.
/// </param>
/// <param name="Totals">
/// The grouped totals the statement footer prints, in order, one resolved
/// line each.
/// </param>
/// <param name="PayableNow">The present amount owed to the supplier — the open invoice balances.</param>
/// <param name="AdvanceNow">The present amount against the supplier — unapplied advances.</param>
/// <param name="OpenClaims">
/// The present value of the outstanding claims held against the supplier;
/// zero when none are outstanding.
/// </param>
/// <param name="OpenItems">The open purchase invoices contributing to the open balance, in invoice date order, oldest first.</param>
/// <param name="Bills">
/// The statement's billing cycles at this supplier, each with its own
/// starting and ending balance. Null renders the single-statement layout.
/// </param>
public sealed record SupplierStatementDto(
    Guid SupplierId,
    string SupplierName,
    string ContactPerson,
    string Phone,
    string Address,
    string Ntn,
    DateOnly? From,
    DateOnly? To,
    DateOnly Today,
    decimal OpeningBalance,
    IReadOnlyList<SupplierStatementLineDto> Lines,
    decimal TotalCharges,
    decimal TotalCredits,
    decimal ClosingBalance,
    IReadOnlyList<SupplierStatementTotalDto> Totals,
    decimal PayableNow,
    decimal AdvanceNow,
    decimal OpenClaims,
    IReadOnlyList<OpenItemDto> OpenItems,
    IReadOnlyList<StatementBillDto>? Bills = null);
