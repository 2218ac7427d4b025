/*
 * Runs raw SQL on the SQLite connection behind the EF Core context, for product full-text search
 * and ledger balance queries. Sql.CommandAsync opens the connection when needed, attaches the
 * context's current transaction and binds named parameters, so every query here runs inside
 * whatever transaction the caller has begun. Guids are bound as upper-case strings through Sql.Id,
 * and money sums are read as 64-bit integers and passed to ScaledDecimal.FromScaled with scale 2.
 * Indexing finds or creates a stable rowid for a product, deletes the FTS row under that rowid and
 * inserts a fresh one. Searching turns free text into a quoted prefix match and ranks it by bm25
 * within one tenant.
 */
using PriveLio.Application;
using PriveLio.Domain.Catalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PriveLio.Infrastructure.Persistence;

internal static class Sql
{
    /// <summary>
    /// Ids are compared as text in the SQL below, so every bound id must go through this one format
    /// to match what was stored.
    /// </summary>
    public static string Id(Guid id) => id.ToString().ToUpperInvariant();

    public static async Task<System.Data.Common.DbCommand> CommandAsync(StoreDbContext db, string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        // A command needs an open connection, and EF may leave it closed between its own
        // operations.
        if (db.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
        var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        // Without this, the command would run outside the caller's EF transaction; it is null when
        // no transaction is active.
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        foreach (var (name, value) in parameters)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // A bare C# null would not bind as SQL NULL, so it is replaced with DBNull.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }
}

/// <summary>
/// Product search over an FTS5 virtual table kept next to the product table. Each product
/// owns a stable rowid in product_search_keys; indexing a product replaces its row.
/// </summary>
public sealed class SqliteProductSearch : IProductSearch
{
    private readonly StoreDbContext db;
    public SqliteProductSearch(StoreDbContext db) => this.db = db;

    // `tenant_id UNINDEXED` is filtered in every query, so no store sees another's products.
    public const string CreateTableSql =
        "CREATE VIRTUAL TABLE IF NOT EXISTS product_search USING fts5(" +
        "product_id UNINDEXED, tenant_id UNINDEXED, sku, title, names, brand, extra, " +
        "tokenize = 'unicode61 remove_diacritics 2', prefix = '2 3 4');";

    public async Task IndexAsync(Product p, string? brandName, CancellationToken ct)
    {
        var id = Sql.Id(p.Id);

        // The insert is ignored when the product already has a key, so the SELECT returns the same
        // rowid on every reindex and a new one only the first time.
        var key = await Sql.CommandAsync(db,
            "INSERT INTO product_search_keys (product_id) VALUES ($id) ON CONFLICT(product_id) DO NOTHING; " +
            "SELECT search_rowid FROM product_search_keys WHERE product_id = $id;",
            ct, ("$id", id));
        long rowid;
        // The SELECT is the only statement that returns a row, so the scalar is the rowid; Convert
        // accepts whatever boxed integer type the provider returns.
        try { rowid = Convert.ToInt64(await key.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture); }
        finally { await key.DisposeAsync(); }

        // The old row is removed first so that inserting under the same rowid cannot collide; on a
        // product's first indexing this deletes nothing.
        key = await Sql.CommandAsync(db, "DELETE FROM product_search WHERE rowid = $r;", ct, ("$r", rowid));
        try { await key.ExecuteNonQueryAsync(ct); } finally { await key.DisposeAsync(); }

        // Blank parts are dropped so no stray spaces are joined in; for example, a null UrduName
        // with SearchNames "chai,tea" gives "chai tea".
        var names = string.Join(' ', new[] { p.UrduName, p.SearchNames?.Replace(',', ' ') }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var extra = string.Join(' ', new[] { p.Variant, p.Subtitle, p.Category }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var ins = await Sql.CommandAsync(db,
            "INSERT INTO product_search (rowid, product_id, tenant_id, sku, title, names, brand, extra) " +
            "VALUES ($r, $id, $t, $sku, $title, $names, $brand, $extra);",
            ct, ("$r", rowid), ("$id", id), ("$t", Sql.Id(p.TenantId)), ("$sku", p.Sku), ("$title", p.Title), ("$names", names), ("$brand", brandName), ("$extra", extra));
        try { await ins.ExecuteNonQueryAsync(ct); } finally { await ins.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<Guid>> SearchAsync(Guid tenantId, string query, int limit, CancellationToken ct)
    {
        var q = ToMatch(query);
        // An empty match expression would not be valid FTS5, so a query with no word characters
        // returns an empty list without touching the database.
        if (q.Length == 0) return Array.Empty<Guid>();
        // The bm25 weights follow column order: product_id and tenant_id 0, sku 10, title 5, names
        // 4, brand 2, extra 1. bm25 scores better matches lower, so ascending order puts them
        // first.
        var cmd = await Sql.CommandAsync(db,
            "SELECT product_id FROM product_search WHERE product_search MATCH $q AND tenant_id = $t " +
            "ORDER BY bm25(product_search, 0, 0, 10.0, 5.0, 4.0, 2.0, 1.0) LIMIT $limit;",
            ct, ("$q", q), ("$t", Sql.Id(tenantId)), ("$limit", limit));
        try
        {
            var ids = new List<Guid>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct)) ids.Add(Guid.Parse(reader.GetString(0)));
                return ids;
            }
            finally { await reader.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// FTS5 query text for <paramref name="query"/>: every word of the query becomes a quoted
    /// phrase with a prefix star, so punctuation and operator words are just text.
    /// At most eight words are used.
    /// </summary>
    public static string ToMatch(string query)
    {
        // Example: "  coca-cola 1.5L " splits into coca, cola, 1 and 5L and becomes "coca"*
        // "cola"* "1"* "5L"*. A double quote is never a word character, so it cannot end up inside
        // a quoted phrase.
        var o = query.Trim();
        var sb = new System.Text.StringBuilder();
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var c in o)
        {
            // Letters, digits and combining marks belong to a word; anything else ends it.
            if (char.IsLetterOrDigit(c)
                || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark
                    or System.Globalization.UnicodeCategory.SpacingCombiningMark)
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }
        // Flushes the final word, which has no trailing separator to close it.
        if (current.Length > 0) tokens.Add(current.ToString());

        // Words after the eighth are dropped silently.
        foreach (var token in Enumerable.Take(tokens, 8))
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append('"').Append(token).Append("\"*");
        }
        return sb.ToString();
    }
}

public sealed class SqliteLedgerQueries : ILedgerQueries
{
    private readonly StoreDbContext db;
    public SqliteLedgerQueries(StoreDbContext db) => this.db = db;

    public async Task<decimal> PartyBalanceAsync(string accountCode, Guid partyId, CancellationToken ct)
    {
        // COALESCE makes a party with no lines on the account yield 0 rather than NULL, which
        // Convert could not read as a number.
        var cmd = await Sql.CommandAsync(db,
            "SELECT COALESCE(SUM(debit), 0) - COALESCE(SUM(credit), 0) FROM journal_lines " +
            "WHERE account_code = $code AND party_id = $party;",
            ct, ("$code", accountCode), ("$party", Sql.Id(partyId)));
        try
        {
            var raw = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
            return ScaledDecimal.FromScaled(raw, 2);
        }
        finally { await cmd.DisposeAsync(); }
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> PartyBalancesAsync(string accountCode, CancellationToken ct)
    {
        // Lines without a party are excluded, since their NULL id could not be parsed as a Guid;
        // GROUP BY gives each party one row and so one dictionary key.
        var cmd = await Sql.CommandAsync(db,
            "SELECT party_id, COALESCE(SUM(debit), 0) - COALESCE(SUM(credit), 0) FROM journal_lines " +
            "WHERE account_code = $code AND party_id IS NOT NULL GROUP BY party_id;",
            ct, ("$code", accountCode));
        try
        {
            var result = new Dictionary<Guid, decimal>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                    result[Guid.Parse(reader.GetString(0))] = ScaledDecimal.FromScaled(reader.GetInt64(1), 2);
                return result;
            }
            finally { await reader.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<(string Code, decimal Debit, decimal Credit)>> AccountTotalsAsync(Guid tenantId, DateOnly asOf, CancellationToken ct)
    {
        // Business dates are bound as yyyy-MM-dd text, which sorts the same as the dates
        // themselves, so the <= comparison cuts off correctly on strings. Rows come back sorted by
        // account code.
        var cmd = await Sql.CommandAsync(db,
            "SELECT l.account_code, COALESCE(SUM(l.debit), 0), COALESCE(SUM(l.credit), 0) " +
            "FROM journal_lines l JOIN journal_entries e ON e.id = l.entry_id " +
            "WHERE e.tenant_id = $t AND e.business_date <= $d GROUP BY l.account_code ORDER BY l.account_code;",
            ct, ("$t", Sql.Id(tenantId)), ("$d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        try
        {
            var rows = new List<(string, decimal, decimal)>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                    rows.Add((reader.GetString(0), ScaledDecimal.FromScaled(reader.GetInt64(1), 2), ScaledDecimal.FromScaled(reader.GetInt64(2), 2)));
                return rows;
            }
            finally { await reader.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }

    public async Task<(decimal Debit, decimal Credit)> LedgerSumAsync(Guid tenantId, string accountCode, DateOnly? from, DateOnly? to, int? take, CancellationToken ct)
    {
        // The inner query orders lines chronologically, with line_no as the last tie-breaker,
        // before LIMIT, so a non-null take sums the first take lines in posting order; with take
        // null the LIMIT clause is left out entirely. A null from or to makes its "IS NULL" test
        // true, which turns off that bound.
        var inner = "SELECT l.debit AS debit, l.credit AS credit " +
            "FROM journal_lines l JOIN journal_entries e ON e.id = l.entry_id " +
            "WHERE e.tenant_id = $t AND l.account_code = $code AND ($from IS NULL OR e.business_date >= $from) AND ($to IS NULL OR e.business_date <= $to) " +
            "ORDER BY e.business_date, e.posted_at_utc, e.number, l.line_no" + (take is null ? string.Empty : " LIMIT $take");

        var cmd = await Sql.CommandAsync(db,
            "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM (" + inner + ");",
            ct, ("$t", Sql.Id(tenantId)), ("$code", accountCode),
            ("$from", from?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            ("$to", to?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            ("$take", take ?? 0));
        try
        {
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                // An aggregate without GROUP BY always returns exactly one row, so the result of
                // ReadAsync is not checked.
                await reader.ReadAsync(ct);
                return (ScaledDecimal.FromScaled(reader.GetInt64(0), 2), ScaledDecimal.FromScaled(reader.GetInt64(1), 2));
            }
            finally { await reader.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<(Guid? CounterId, decimal Balance)>> CashByCounterAsync(Guid tenantId, DateOnly asOf, CancellationToken ct)
    {
        // Lines without a shift group under a NULL counter.
        var cmd = await Sql.CommandAsync(db,
            "SELECT s.counter_id, COALESCE(SUM(l.debit), 0) - COALESCE(SUM(l.credit), 0) " +
            "FROM journal_lines l JOIN journal_entries e ON e.id = l.entry_id LEFT JOIN shifts s ON s.id = l.shift_id " +
            "WHERE e.tenant_id = $t AND l.account_code = $code AND e.business_date <= $d GROUP BY s.counter_id;",
            ct, ("$t", Sql.Id(tenantId)), ("$code", "1000"), ("$d", asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        try
        {
            var rows = new List<(Guid?, decimal)>();
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                    rows.Add((reader.IsDBNull(0) ? null : Guid.Parse(reader.GetString(0)), ScaledDecimal.FromScaled(reader.GetInt64(1), 2)));
                return rows;
            }
            finally { await reader.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }
}
