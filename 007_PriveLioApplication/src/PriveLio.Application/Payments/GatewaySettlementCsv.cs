/*
 * Turns a list of gateway settlement lines into a CSV text and reads such a text back into a
 * settlement request with its totals. Write emits comment lines, a fixed header, one row per line
 * and a closing "total" row. Parse drops comment lines, finds columns by header name, skips the
 * total row and checks every remaining row, collecting up to MaxErrors problems. Any problem
 * refuses the whole file through one exception, and totals are recomputed from the rows rather
 * than taken from the total row.
 */
using System.Globalization;
using PriveLio.Application.Imports;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Payments;

/// <summary>
/// Reads and writes the gateway settlement file.
/// </summary>
public static partial class GatewaySettlementCsv
{
    /// <summary>
    /// Checked on the raw text before any parsing is done.
    /// </summary>
    public const int MaxChars = 2000000;
    /// <summary>
    /// Counted after total rows are removed, so a file written by Write may hold MaxRows lines plus
    /// its total row.
    /// </summary>
    public const int MaxRows = 5000;
    /// <summary>
    /// Caps the collected list, so a file with more problems still reports at most this many.
    /// </summary>
    public const int MaxErrors = 50;

    /// <summary>
    /// Matched against the header after trimming and lower-casing, so " Amount " satisfies
    /// "amount"; any missing one refuses the file.
    /// </summary>
    public static readonly IReadOnlyList<string> Required =
        ["settlement_reference", "settlement_date", "provider", "kind", "transaction_reference", "amount"];

    /// <summary>The columns a file may leave out.</summary>
    public static readonly IReadOnlyList<string> Optional = ["transaction_date", "fee", "fee_tax"];

    /// <summary>
    /// A strict decimal, not <see cref="decimal.TryParse(string?, IFormatProvider?, out decimal)"/>'s:
    /// <c>1e3</c> and <c>0x10</c> are not money, and a negative one is refused because a refund is its
    /// own kind of line, not a negative payment.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\d{1,13}(\\.\\d{1,2})?$")]
    private static partial System.Text.RegularExpressions.Regex AmountPattern();

    /// <summary>Writes the file: a comment header, the header row, one row per line and a closing total row.</summary>
    public static string Write(string provider, DateOnly date, string reference, IReadOnlyList<GatewaySettlementLineInput> lines)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("# PriveLio gateway settlement v1 (docs/payment-gateways.md)\n");
        // The warning line starts with '#', so Parse drops it like the other comment lines.
        if (provider == "simulator")
        {
            sb.Append("# TEST GATEWAY: simulated on the store PC, no real money\n");
        }
        // Parse looks columns up by name, so this order matters only for readers that go by
        // position.
        sb.Append("settlement_reference,settlement_date,provider,kind,transaction_reference,transaction_date,amount,fee,fee_tax\n");
        // Same invariant yyyy-MM-dd form that Day in Parse accepts.
        string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var line in lines)
        {
            // A missing fee or fee tax is written as zero through GetValueOrDefault, which Parse
            // accepts because those columns allow zero; a missing transaction date becomes an
            // empty cell.
            sb.Append(string.Join(',',
                    reference,
                    day,
                    provider,
                    line.Kind,
                    line.Reference,
                    line.TransactionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                    Money.Format(line.Amount),
                    Money.Format(line.Fee.GetValueOrDefault()),
                    Money.Format(line.FeeTax.GetValueOrDefault())))
                .Append('\n');
        }
        // The net total: payments less refunds, fees and fee tax. Marked by the kind "total" and an
        // empty transaction_reference so it can never be taken for a line of real money.
        decimal Net(Func<GatewaySettlementLineInput, decimal> f) => lines.Where(l => l.Kind == "payment").Sum(f) - lines.Where(l => l.Kind == "refund").Sum(f) - lines.Sum(l => l.Fee.GetValueOrDefault()) - lines.Sum(l => l.FeeTax.GetValueOrDefault());
        // Example: a payment of 100.00 with fee 2.50 and fee tax 0.50 plus a refund of 20.00 gives
        // 100 - 20 - 2.50 - 0.50 = 77.00, the same net that Parse computes.
        sb.Append(string.Join(',', reference, day, provider, "total", string.Empty, string.Empty, Money.Format(Net(l => l.Amount)), string.Empty, string.Empty)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Reads a settlement file (the layout <see cref="Write"/> writes) into a settlement to preview. A file
    /// with any problem is refused whole, every problem listed.</summary>
    public static GatewaySettlementCsvDto Parse(string csv, string? fileName)
    {
        var errors = new List<string>();
        // Errors past the cap are dropped silently, so the loop keeps checking rows without
        // growing the list.
        void add(string e) { if (errors.Count < MaxErrors) errors.Add(e); }
        if (string.IsNullOrWhiteSpace(csv)) throw Invalid(["the file is empty."]);
        if (csv.Length > MaxChars) throw Invalid([$"the file is longer than {MaxChars:#,##0} characters."]);
        // Lines whose first non-blank character is '#' are removed before CSV parsing, which drops
        // the header comments that Write emits.
        var text = string.Join('\n', csv.Replace("\r\n", "\n").Split('\n').Where(l => !l.TrimStart().StartsWith('#')));
        var records = Csv.Parse(text, Csv.DetectDelimiter(text));
        // The first record is the header, so at least one more record is needed.
        if (records.Count < 2) throw Invalid(["it has no rows under the header."]);
        var header = records[0].Cells.Select(c => c.Trim().ToLowerInvariant()).ToList();
        var missing = Required.Where(c => !header.Contains(c)).ToList();
        if (missing.Count > 0) throw Invalid([$"the header row lacks {string.Join(", ", missing)}."]);
        // Gives -1 for an absent optional column; the code treats the resulting cell as empty.
        int col(string name) => header.IndexOf(name);
        // The total row is skipped rather than checked, because its kind and empty
        // transaction_reference would fail the row checks.
        var rows = records.Skip(1).Where(r => r.Cell(col("kind")) != "total").ToList();
        if (rows.Count > MaxRows) throw Invalid([$"it has more than {MaxRows:#,##0} rows."]);

        string? reference = null, provider = null;
        DateOnly? date = null;
        var lines = new List<GatewaySettlementLineInput>();
        foreach (var r in rows)
        {
            var kind = r.Cell(col("kind"));
            // Only the exact words "payment" and "refund" pass, and a row with any other kind is
            // skipped after its error.
            if (kind is not ("payment" or "refund")) { add($"Row {r.Row}: kind \"{kind}\" is not payment or refund."); continue; }
            // The first valid row fixes reference and provider, while date keeps being tried on
            // later rows until one parses.
            reference ??= r.Cell(col("settlement_reference"));
            provider ??= r.Cell(col("provider"));
            date ??= Day(r, r.Cell(col("settlement_date")), "settlement_date", add);
            // Every row, including the first, is compared with the fixed values, so a second
            // settlement or provider anywhere refuses the file.
            if (r.Cell(col("settlement_reference")) != reference || r.Cell(col("provider")) != provider)
                add($"Row {r.Row}: a file holds one settlement of one provider.");
            var transaction = r.Cell(col("transaction_reference"));
            if (transaction is null) add($"Row {r.Row}: transaction_reference is empty.");
            var amount = Amount(r, r.Cell(col("amount")), "amount", true, add);
            var fee = Amount(r, r.Cell(col("fee")), "fee", false, add, allowZero: true);
            var feeTax = Amount(r, r.Cell(col("fee_tax")), "fee_tax", false, add, allowZero: true);
            var day = Day(r, r.Cell(col("transaction_date")), "transaction_date", add);
            // A row missing either value has already added an error, so the list is only used when
            // the whole file passed.
            if (transaction is not null && amount is { } a) lines.Add(new GatewaySettlementLineInput(kind, transaction, a, fee, feeTax, day));
        }
        if (reference is null) add("settlement_reference is empty.");
        if (provider is null) add("provider is empty.");
        if (date is null) add("settlement_date is missing.");
        if (errors.Count > 0) throw Invalid(errors);

        // Refunds subtract, so gross is payments less refunds, and net then also removes all fees
        // and fee tax.
        decimal gross = lines.Sum(l => l.Kind == "refund" ? -l.Amount : l.Amount);
        decimal fees = lines.Sum(l => l.Fee ?? 0m), tax = lines.Sum(l => l.FeeTax ?? 0m);
        var settlement = new GatewaySettlementRequest(Guid.NewGuid(), provider!, date!.Value, reference!, null, lines,
            fees, tax, gross - fees - tax, Source: "csv", FileName: fileName);
        return new GatewaySettlementCsvDto(settlement, lines.Count, gross, fees, tax, gross - fees - tax);
    }

    /// <summary>The exception for a file that was not read, with every problem listed under <c>errors</c>.</summary>
    private static PriveLio.Domain.Common.DomainException Invalid(IReadOnlyList<string> errors) =>
        new(
            "gateway_settlement.csv_invalid",
            errors.Count == 1
                ? "The settlement file was not read: " + errors[0]
                : $"The settlement file was not read: {errors.Count} problems, the first: {errors[0]}",
            new Dictionary<string, object?> { ["errors"] = errors });

    /// <summary>
    /// Returns null after recording a problem, or null without one when an optional cell is empty.
    /// "1250.5" passes, but ".5", "1,250.00" and "-5" fail the pattern.
    /// </summary>
    private static decimal? Amount(CsvRecord r, string? value, string column, bool required, Action<string> add, bool allowZero = false)
    {
        if (value is null)
        {
            if (required)
            {
                add($"Row {r.Row}: {column} is empty.");
            }
            return null;
        }
        if (!AmountPattern().IsMatch(value))
        {
            add($"Row {r.Row}: {column} \"{value}\" is not an amount like 1250.00 (digits, a dot for the decimals, at most 2 decimals, no commas or minus).");
            return null;
        }
        // The pattern has already limited the text to digits and one dot, so this parse cannot
        // fail.
        var money = decimal.Parse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        if (money == 0 && !allowZero)
        {
            add($"Row {r.Row}: {column} is 0. Leave out a row that moved no money.");
            return null;
        }
        return money;
    }

    /// <summary>
    /// An empty cell is not an error here; a missing settlement date is reported only after all
    /// rows.
    /// </summary>
    private static DateOnly? Day(CsvRecord r, string? value, string column, Action<string> add)
    {
        if (value is null)
        {
            return null;
        }
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return day;
        }
        add($"Row {r.Row}: {column} \"{value}\" is not a date written yyyy-MM-dd, e.g. 2026-10-01.");
        return null;
    }
}
