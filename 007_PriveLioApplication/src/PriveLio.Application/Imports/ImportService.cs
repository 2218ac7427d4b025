/*
 * Turns an uploaded csv or tab file into products, opening stock, customers or suppliers in three
 * stages: inspect and preview only read and plan, start saves the file, mapping and options on a
 * batch row, and a queued run writes the rows. Every stage plans through Read, ExistingAsync and
 * ImportPlanner.Plan. The run therefore re-plans from the stored file against what exists at that
 * moment, instead of reusing the preview. It writes the plan in chunks, each in a fresh service
 * scope and its own unit of work. Chunks add to the batch row's Processed and result counts, so a
 * later call resumes past rows already written, and FinishAsync marks the batch completed or
 * failed in yet another scope.
 */
using System.Diagnostics;
using System.Text.Json;
using PriveLio.Application.Catalog;
using PriveLio.Application.Identity;
using PriveLio.Application.Parties;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Application.Imports;

/// <summary>Brings a shopkeeper's existing system into PriveLio model by model.</summary>
/// <remarks>
/// A picked file is read in chunks, each chunk in its own transaction: a row that fails does not spoil the ones
/// already written, and a closed browser does not lose that work.
/// </remarks>
public sealed class ImportService(IStoreDb db, UnitOfWork uow, CommandGuard guard, Numbering numbering,
    Audit audit, ImportQueue queue, IServiceScopeFactory scopes, ImportRunOptions run, Domain.Common.IClock clock)
{
    /// <summary>
    /// Checked in Read on the raw text before parsing, so an oversized upload is refused without
    /// being split into records.
    /// </summary>
    public const int MaxCharacters = 25_000_000;
    /// <summary>
    /// Counts data rows only, not the heading row.
    /// </summary>
    public const int MaxRows = 100_000;

    /// <summary>What the file contains and the ready-made guesses at its columns.</summary>
    public Task<InspectImportResponse> InspectAsync(Actor actor, InspectImportRequest r, CancellationToken ct)
    {
        var kind = r.Kind;
        // No mapping is passed, so inspecting needs only the kind's base permission; the stock and
        // opening-balance checks wait for a mapping in PlanAsync.
        RequireFor(actor, (ImportKind)kind, null);
        // Read throws for an empty, oversized or heading-only file, so inspection fails the same
        // way an import would.
        var parsed = Read(r.Content);
        var fields = ImportFields.For((ImportKind)kind);
        // Shows the delimiter as the word tab when it is a tab, and returns at most five sample
        // rows with the full data row count. Suggested column choices are made from the header
        // cells.
        return Task.FromResult(new InspectImportResponse(
            parsed.Delimiter == '\t' ? "tab" : parsed.Delimiter.ToString(), parsed.Header.Cells,
            parsed.Data.Take(5).Select(d => d.Cells).ToList(), parsed.Data.Count,
            fields.Select(f => f.ToDto()).ToList(), ImportFields.Suggest((ImportKind)kind, parsed.Header.Cells)));
    }

    /// <summary>Works out what each row would do, and changes nothing.</summary>
    public async Task<ImportPreviewDto> PreviewAsync(Actor actor, PreviewImportRequest r, CancellationToken ct)
    {
        // Validation, permissions and the plan come through PlanAsync, the same path StartAsync
        // uses.
        var (_, plan) = await PlanAsync(actor, (ImportKind)r.Kind, r.Content, r.Mapping, r.Options, ct);
        var fresh = plan.Plans.Where(p => p.Status == PlanStatus.New).ToList();
        // Opening-stock value sums quantity times cost over new product rows, where a missing cost
        // counts as zero, and over new opening-stock rows, then rounds once: 3 at 2.50 plus 4 at
        // 1.25 gives 12.50. Only the first 1000 issues, in row order, and the first 100 row plans
        // are returned; the counts cover all rows.
        return new ImportPreviewDto(
            plan.Plans.Count, fresh.Count,
            plan.Plans.Count(p => p.Status == PlanStatus.Exists),
            plan.Plans.Count(p => p.Status == PlanStatus.Error),
            plan.Issues.Count(i => i.Severity == "warning"),
            Money.Round(fresh.Select(p => p.Payload).OfType<ProductPlan>().Sum(p => p.OpeningQty * p.UnitCost.GetValueOrDefault())
              + fresh.Select(p => p.Payload).OfType<OpeningStockPlan>().Sum(p => p.Qty * p.UnitCost)),
            fresh.Select(p => p.Payload).OfType<PartyPlan>().Sum(p => p.Opening),
            plan.Issues.OrderBy(i => i.Row).Take(1000).ToList(),
            plan.Plans.Take(100).Select(p => new ImportPreviewRowDto(p.Row, p.Status.ToString().ToLowerInvariant(), p.Summary)).ToList());
    }

    /// <summary>Starts an import: resolves the plan, saves the batch and queues it to run on its own.</summary>
    public async Task<ImportBatchDto> StartAsync(Actor actor, StartImportRequest r, CancellationToken ct)
    {
        var kind = r.Kind;
        var (rows, plan) = await PlanAsync(actor, (ImportKind)kind, r.Content, r.Mapping, r.Options, ct);
        var errors = plan.Plans.Count(p => p.Status == PlanStatus.Error);
        // Error rows block the start unless the caller agrees to skip them; they are then written
        // as failed row results during the run.
        if (errors > 0 && !r.Options.SkipRowsWithErrors)
            throw new Domain.Common.DomainException("import.has_errors",
                $"{errors} row(s) have errors. Correct them in the file, or choose to import the other rows and leave these out.",
                new Dictionary<string, object?> { ["rowsWithErrors"] = errors });
        // Refuses a file in which no row would create anything, which includes one already
        // imported in full.
        if (plan.Plans.All(p => p.Status != PlanStatus.New))
            throw new Domain.Common.DomainException("import.nothing_new", "Nothing new to import: every row is already in PriveLio or has an error.");

        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            // A repeated command id with a matching request hash returns the batch saved the first
            // time, so a resent start does not create a second batch.
            if (await guard.ExistingResultAsync(r.CommandId, "import.start", hash, ct) is { } again) return again;
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            // The batch keeps the whole file text, with the mapping and options as json, because
            // RunAsync re-reads and re-plans from these. Path.GetFileName keeps only the last part
            // of a supplied name, and import.csv is used when none is given.
            var batch = new ImportBatch
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null, "import", branch.Code + "-IMP", ct),
                Kind = (ImportKind)kind, FileName = Path.GetFileName(r.FileName ?? "import.csv"),
                FileHash = RequestHash.OfText(r.Content), Content = r.Content,
                MappingJson = JsonSerializer.Serialize(r.Mapping, ApiJson.Options),
                OptionsJson = JsonSerializer.Serialize(r.Options, ApiJson.Options),
                Rows = rows, CommandId = r.CommandId,
                StaffId = actor.StaffId, CreatedAtUtc = clock.UtcNow,
            };
            db.ImportBatches.Add(batch);
            audit.Record(actor, actor.TenantId, "import.start", "import_batch", batch.Id, null,
                new { batch.Number, batch.Kind, batch.FileName, batch.FileHash, batch.Rows, r.Mapping });
            // Recorded inside the same write as the batch, so the guard entry and the batch are
            // saved together.
            guard.Record(actor, r.CommandId, "import.start", hash, "import_batch", batch.Id);
            return batch.Id;
        }, ct);

        // Queued only after the write returns, so the batch row is saved before the runner looks
        // for it. A repeated command queues the same id again, and a run of a batch already
        // completed or failed returns at once.
        queue.Enqueue(id);
        // Read back through GetAsync, which also checks the kind's permission for this actor.
        return await GetAsync(actor, id, ct);
    }

    /// <summary>Runs a queued import to the end.</summary>
    public Task RunAsync(Guid batchId, CancellationToken ct) => RunAsync(batchId, int.MaxValue, ct);

    /// <summary>Runs at most <paramref name="maxChunks"/> chunks; the caller may call again to carry on.</summary>
    /// <remarks>Internal so a test can pause an import and carry on from the row it stopped at.</remarks>
    internal async Task RunAsync(Guid batchId, int maxChunks, CancellationToken ct)
    {
        var batch = await db.ImportBatches.AsNoTracking().SingleAsync(b => b.Id == batchId, ct);
        // Queued and Running batches carry on, so a run after a restart or after a paused run
        // continues where it stopped.
        if (batch.Status is ImportStatus.Completed or ImportStatus.Failed) return; // already handled

        // The stored mapping and options let the run make the plan again from the same inputs
        // start used.
        var mapping = JsonSerializer.Deserialize<Dictionary<string, int>>(batch.MappingJson, ApiJson.Options)!;
        var options = JsonSerializer.Deserialize<ImportOptionsDto>(batch.OptionsJson, ApiJson.Options)!;
        var data = Read(batch.Content).Data;
        // Existing records are loaded at run time, so anything created since the preview is
        // recognised; rows this batch already wrote are passed over by index.
        var existing = await ExistingAsync(batch.TenantId, batch.Kind, ct);
        var plan = ImportPlanner.Plan(batch.Kind, data, mapping, options, existing, clock.BusinessDate(clock.UtcNow));
        // Error and info messages are joined per row for the row results, separated by a space;
        // warnings are left out.
        var messages = plan.Issues.Where(i => i.Severity is "error" or "info").GroupBy(i => i.Row)
            .ToDictionary(g => g.Key, g => string.Join(" ", g.Select(i => i.Message)));

        var chunks = 0;
        // Processed counts plan entries already written, so on a resumed run start points at the
        // first one not yet written, such as 1000 after two chunks of 500.
        var start = batch.Processed;
        while (start < plan.Plans.Count)
        {
            // The count goes up before each chunk: with maxChunks 2, chunks 0 and 1 run and the
            // third pass returns with the batch still Running, for a later call to continue. The
            // public overload passes int.MaxValue, so it stops only at the end of the plan or on
            // failure.
            if (chunks++ == maxChunks) return;
            try
            {
                // A new scope per chunk gives the chunk its own IStoreDb, UnitOfWork and services,
                // so one chunk's tracked entities and transaction do not carry into the next.
                await using var scope = scopes.CreateAsyncScope();
                var services = scope.ServiceProvider;
                // The actor is rebuilt for every chunk from the staff member who started the
                // import, so permissions are taken as they stand when the chunk runs. If no actor
                // comes back, the import stops with the staff_inactive error.
                var who = await services.GetRequiredService<AuthService>().ActorForStaffAsync(batch.StaffId, "import " + batch.Number, batch.Id, ct);
                var actor = who ?? throw new Domain.Common.DomainException("import.staff_inactive", "The person who started this import can no longer sign in, so it was stopped.");
                // from fixes the chunk's first index for the lambda, apart from start, which the
                // chunk's returned row count moves on.
                var from = start;
                start += await services.GetRequiredService<UnitOfWork>().WriteAsync(() =>
                    ApplyChunkAsync(services, actor, batchId, plan.Plans, from, messages, run, ct), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation passes through the filter above and leaves the batch Queued or
                // Running for UnfinishedAsync to offer again. Any other exception fails the batch
                // while chunks committed earlier stay written; a domain error's message is kept as
                // written, anything else is prefixed.
                await FinishAsync(batchId, ImportStatus.Failed,
                    ex is Domain.Common.DomainException dex ? dex.Message : "Unexpected error: " + ex.Message, ct);
                return;
            }
        }

        // Reached only once start has passed every plan entry.
        await FinishAsync(batchId, ImportStatus.Completed, null, ct);
    }

    /// <summary>One import with its counts and the rows that were not imported.</summary>
    public async Task<ImportBatchDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Filtering by tenant reports another tenant's batch as not found, before any permission
        // check.
        var batch = await db.ImportBatches.AsNoTracking().Where(x => x.Id == id && x.TenantId == actor.TenantId)
            .Select(x => new { x.Id, x.Number, x.Kind, x.FileName, x.FileHash, x.Status, x.Rows, x.Processed,
                x.Created, x.Skipped, x.Failed, x.Error, x.StaffId, x.CreatedAtUtc, x.CompletedAtUtc })
            .SingleOrDefaultAsync(ct) ?? throw new NotFoundException("Import", id);
        // The permission depends on the batch's kind, so it can only be checked once the batch is
        // loaded.
        RequireFor(actor, batch.Kind, null);
        // A staff member who cannot be found shows as unknown instead of failing the read.
        var staff = await db.Staff.AsNoTracking().Where(s => s.Id == batch.StaffId)
            .Select(s => s.DisplayName).SingleOrDefaultAsync(ct) ?? "unknown";
        // Only skipped and failed rows are returned, at most 500 in row order; failed shows as
        // error and skipped as info.
        var issues = await db.ImportRowResults.AsNoTracking()
            .Where(x => x.BatchId == id && x.Status != ImportRowStatus.Created)
            .OrderBy(x => x.Row).Take(500)
            .Select(x => new ImportIssueDto(x.Row, x.Status == ImportRowStatus.Failed ? "error" : "info", null, x.Message ?? string.Empty))
            .ToListAsync(ct);
        return new ImportBatchDto(batch.Id, batch.Number, (ImportKindDto)batch.Kind, batch.FileName, batch.FileHash,
            batch.Status.ToString().ToLowerInvariant(), batch.Rows, batch.Processed, batch.Created, batch.Skipped,
            batch.Failed, batch.Error, staff, batch.CreatedAtUtc, batch.CompletedAtUtc, issues);
    }

    /// <summary>The latest imports, newest first, without their row issues.</summary>
    public async Task<IReadOnlyList<ImportBatchDto>> ListAsync(Actor actor, int take, CancellationToken ct)
    {
        // An actor with neither edit permission goes through the catalog.edit requirement, so the
        // refusal names that permission.
        if (!actor.Permissions.Contains("catalog.edit") && !actor.Permissions.Contains("parties.edit"))
            actor.Require("catalog.edit");
        var catalog = actor.Permissions.Contains("catalog.edit");
        var parties = actor.Permissions.Contains("parties.edit");
        // Products and opening stock are listed under catalog.edit and every other kind under
        // parties.edit, so each batch returned passes the permission check in GetAsync. The count
        // is clamped to 1 through 100: a take of 0 lists one batch, 500 lists a hundred.
        var ids = await db.ImportBatches.AsNoTracking().Where(b => b.TenantId == actor.TenantId
                && (catalog && (b.Kind == ImportKind.Products || b.Kind == ImportKind.OpeningStock)
                    || parties && b.Kind != ImportKind.Products && b.Kind != ImportKind.OpeningStock))
            .OrderByDescending(b => b.CreatedAtUtc).Take(Math.Clamp(take, 1, 100)).Select(b => b.Id).ToListAsync(ct);
        var batches = new List<ImportBatchDto>();
        // Each batch is loaded through GetAsync in turn and its issues are dropped, so the list
        // carries counts only.
        foreach (var id in ids)
            batches.Add(await GetAsync(actor, id, ct) with { Issues = Array.Empty<ImportIssueDto>() });
        return batches;
    }

    /// <summary>The imports still queued or running, oldest first, to pick up again after a restart.</summary>
    public async Task<IReadOnlyList<Guid>> UnfinishedAsync(CancellationToken ct) =>
        await db.ImportBatches.AsNoTracking()
            .Where(b => b.Status == ImportStatus.Queued || b.Status == ImportStatus.Running)
            .OrderBy(b => b.CreatedAtUtc).Select(b => b.Id).ToListAsync(ct);

    /// <summary>Writes one chunk; one transaction, so a failure leaves nothing half-applied.</summary>
    private static async Task<int> ApplyChunkAsync(IServiceProvider services, Actor actor, Guid batchId,
        IReadOnlyList<RowPlan> plans, int start, IReadOnlyDictionary<int, string> messages, ImportRunOptions run, CancellationToken ct)
    {
        // Resolved from the chunk's scope, so these writes join the unit of work RunAsync opened
        // around this call.
        var db = services.GetRequiredService<IStoreDb>();
        // A raw timestamp, separate from the business clock, used only to cap how long the chunk
        // runs.
        var clock = Stopwatch.GetTimestamp();
        var chunk = new List<RowPlan>(run.ChunkSize);
        var info = await db.ImportBatches.AsNoTracking().Where(b => b.Id == batchId)
            .Select(b => new { b.Kind, b.Number }).SingleAsync(ct);
        var results = new List<ImportRowResult>(chunk.Count);
        var openingStock = new List<StockAdjustmentLineInput>();
        var (created, skipped, failed) = (0, 0, 0);

        // A chunk ends at ChunkSize rows, at the end of the plan, or once MaxChunkTime has passed.
        // It always takes at least one row, so every call moves start forward. With a ChunkSize of
        // 500 and slow rows, the time limit may end a chunk after a few rows.
        for (var i = start; i < plans.Count && chunk.Count < run.ChunkSize
            && (chunk.Count == 0 || Stopwatch.GetElapsedTime(clock) < run.MaxChunkTime); i++)
        {
            var plan = plans[i];
            chunk.Add(plan);
            var result = new ImportRowResult { Id = Ids.New(), BatchId = batchId, Row = plan.Row };
            // Exists and Error rows only record a result; every other status creates the row's
            // record.
            switch (plan.Status)
            {
                case PlanStatus.Exists:
                    result.Status = ImportRowStatus.Skipped;
                    // A planner message for the row is used when there is one, otherwise the
                    // default text.
                    result.Message = messages.GetValueOrDefault(plan.Row, "Already in PriveLio; skipped.");
                    skipped++;
                    break;
                case PlanStatus.Error:
                    result.Status = ImportRowStatus.Failed;
                    result.Message = messages.GetValueOrDefault(plan.Row, "This row has an error.");
                    failed++;
                    break;
                default:
                    // A row's domain error is wrapped with its row number and rethrown, which ends
                    // the chunk without committing and reaches the catch in RunAsync.
                    try
                    {
                        (result.EntityType, result.EntityId) = await CreateAsync(services, actor, info.Kind, info.Number, plan, openingStock, ct);
                    }
                    catch (DomainException ex) { throw new ImportRowException(plan.Row, ex.Message, ex); }

                    // Keeps the change tracker from growing with every row the chunk creates.
                    db.ChangeTracker.Clear();
                    // The results list and the batch counters are only written after the loop, so
                    // clearing the tracker above cannot drop them.
                    result.Status = ImportRowStatus.Created;
                    created++;
                    break;
            }

            // One result per plan entry, so Processed and the row results grow by the same count.
            results.Add(result);
        }

        // The chunk's opening stock is posted as one journal.
        if (openingStock.Count > 0)
        {
            // The note names the chunk's first and last row, such as rows 2-501, a range that can
            // include skipped and failed rows. It is posted as an Opening adjustment in the
            // chunk's own transaction.
            await services.GetRequiredService<StockAdjustmentService>().PostAsync(actor, new PostStockAdjustmentRequest(
                Ids.New(), AdjustmentKindDto.Opening, openingStock,
                $"Opening stock from import {info.Number}, rows {chunk[0].Row}-{chunk[^1].Row}"), ct);
            // Cleared again so the posting's entities are not tracked when the batch is loaded
            // below.
            db.ChangeTracker.Clear();
        }

        // Loaded with tracking after the last clear, so the updated counts are saved with the
        // chunk's unit of work.
        var batch = await db.ImportBatches.SingleAsync(b => b.Id == batchId, ct);
        // A batch becomes Running when a chunk is written.
        batch.Status = ImportStatus.Running;
        batch.Created += created; batch.Skipped += skipped; batch.Failed += failed;
        batch.Processed += chunk.Count;
        db.ImportRowResults.AddRange(results);
        // The count tells RunAsync how far to move start.
        return chunk.Count;
    }

    /// <summary>Creates one product, party or opening-stock line through the normal service.</summary>
    private static async Task<(string EntityType, Guid EntityId)> CreateAsync(IServiceProvider services, Actor actor,
        ImportKind kind, string number, RowPlan plan, List<StockAdjustmentLineInput> openingStock, CancellationToken ct)
    {
        // The payload type picks the service; each record is made through the regular service, so
        // its own rules apply to imported rows too.
        switch (plan.Payload)
        {
            case ProductPlan p:
                var product = await services.GetRequiredService<CatalogService>().CreateAsync(actor, p.Request, ct);
                // Opening quantity is given in the base unit of the product just created and is
                // posted later with the chunk's other lines.
                if (p.OpeningQty > 0)
                    openingStock.Add(new StockAdjustmentLineInput(product.Id, product.Units.Single(u => u.IsBase).Id,
                        p.OpeningQty, p.UnitCost));
                return ("product", product.Id);
            case OpeningStockPlan o:
                // Opening stock is checked again at write time from posted journals, since it may
                // have been added after the file was planned; a positive total stops the row and
                // the import.
                if ((await OpeningStockAsync(services.GetRequiredService<IStoreDb>(), actor.TenantId, o.ProductId, ct)).GetValueOrDefault(o.ProductId) > 0)
                    throw new DomainException("import.opening_exists", $"{o.Item} was given opening stock after this file was checked. Import the file again: items that have opening stock are skipped.");
                openingStock.Add(new StockAdjustmentLineInput(o.ProductId, o.UnitId, o.Qty, o.UnitCost));
                return ("product", o.ProductId);
            case PartyPlan party:
                // Any kind other than Customers reaching this case is saved as a supplier.
                if (kind == ImportKind.Customers)
                {
                    // A row without a customer kind is saved as retail.
                    var customer = await services.GetRequiredService<PartyService>().SaveCustomerAsync(actor, null,
                        new CustomerUpsertRequest(party.Name, party.Phone, party.Address, party.Kind ?? "retail",
                            party.PriceTier, party.CreditLimit), ct);
                    // The opening balance is posted after the customer exists, against its new id.
                    await OpenAsync(services, actor, number, plan.Row, PartyTypeDto.Customer, customer.Id, party, ct);
                    return ("customer", customer.Id);
                }
                else
                {
                    var supplier = await services.GetRequiredService<PartyService>().SaveSupplierAsync(actor, null,
                        new SupplierUpsertRequest(party.Name, party.Phone, party.Address, party.Notes), ct);
                    await OpenAsync(services, actor, number, plan.Row, PartyTypeDto.Supplier, supplier.Id, party, ct);
                    return ("supplier", supplier.Id);
                }
            default:
                // Reached only by a row whose payload matches none of the cases above.
                throw new InvalidOperationException($"Row {plan.Row} has no plan.");
        }
    }

    /// <summary>Puts a carried-over balance on a new party, dated like the row it came from.</summary>
    private static async Task OpenAsync(IServiceProvider services, Actor actor, string number, int row,
        PartyTypeDto type, Guid partyId, PartyPlan plan, CancellationToken ct)
    {
        // Zero or negative openings post nothing.
        if (plan.Opening <= 0) return;
        // The note carries the import number and row so the balance can be traced back to the
        // file.
        await services.GetRequiredService<OpeningBalanceService>().PostAsync(actor, new PostOpeningBalanceRequest(
            Ids.New(), type, partyId, plan.Opening, plan.OpeningDate, $"Import {number}, row {row}"), ct);
    }

    /// <summary>Marks a batch finished, in its own scope: the run's was spent on the rows.</summary>
    private async Task FinishAsync(Guid batchId, ImportStatus status, string? error, CancellationToken ct)
    {
        // A fresh scope keeps the finish apart from the chunk's context, so a chunk that failed
        // does not affect this write.
        await using var scope = scopes.CreateAsyncScope();
        var scopedDb = scope.ServiceProvider.GetRequiredService<IStoreDb>();
        await scope.ServiceProvider.GetRequiredService<UnitOfWork>().WriteAsync(async () =>
        {
            var batch = await scopedDb.ImportBatches.SingleAsync(b => b.Id == batchId, ct);
            batch.Status = status;
            batch.Error = error;
            // Set on failure as well, marking when the batch stopped.
            batch.CompletedAtUtc = clock.UtcNow;
            // Recorded with no actor; the tenant comes from the batch.
            scope.ServiceProvider.GetRequiredService<Audit>().Record(null!, batch.TenantId,
                status == ImportStatus.Completed ? "import.complete" : "import.fail", "import_batch", batch.Id, null,
                new { batch.Number, batch.Created, batch.Skipped, batch.Failed, batch.Error });
            return true;
        }, ct);
    }

    /// <summary>Works a mapping out of an uploaded file, without writing anything.</summary>
    private async Task<(int Rows, ImportPlanner.Result Plan)> PlanAsync(Actor actor, ImportKind kind, string content,
        IReadOnlyDictionary<string, int> mapping, ImportOptionsDto options, CancellationToken ct)
    {
        // Passing the mapping adds the stock.adjust and opening.post checks for the columns
        // chosen.
        RequireFor(actor, kind, mapping);
        var parsed = Read(content);
        var missing = new Dictionary<string, object?>();
        foreach (var field in ImportFields.For(kind))
        {
            // A mapped index outside the header's cells is reported 1-based: title mapped to 5 in
            // a four-column file gives Column 6 is not in the file. A required field with no
            // mapping at all asks for a column.
            if (mapping.TryGetValue(field.Key, out var column) && (column < 0 || column >= parsed.Header.Cells.Count))
                missing[field.Key] = $"Column {column + 1} is not in the file.";
            else if (field.Required && !mapping.ContainsKey(field.Key))
                missing[field.Key] = "Choose the column for " + field.Label + ".";
        }
        // Opening stock needs a way to find each item, so at least one of barcode, title or
        // scalecode must be mapped; the message is filed under title.
        if (kind == ImportKind.OpeningStock && !new[] { "barcode", "title", "scalecode" }.Any(mapping.ContainsKey))
            missing["title"] = "Choose the column for the item name, its barcode or SKU, or its scale item code (PLU), to find each item by.";
        // All mapping problems are gathered first and thrown together, keyed by field.
        if (missing.Count > 0) throw new DomainException("validation.failed", "Please complete the column mapping.", missing);

        var existing = await ExistingAsync(actor.TenantId, kind, ct);
        // The first value is the number of data rows, saved on the batch as Rows.
        return (parsed.Data.Count, ImportPlanner.Plan(kind, parsed.Data, mapping, options, existing, clock.BusinessDate(clock.UtcNow)));
    }

    /// <summary>What permission each kind needs, including the columns an import can open with.</summary>
    private static void RequireFor(Actor actor, ImportKind kind, IReadOnlyDictionary<string, int>? mapping)
    {
        // Products and opening stock are catalog changes; every other kind needs parties.edit.
        actor.Require(kind is ImportKind.Products or ImportKind.OpeningStock ? "catalog.edit" : "parties.edit");
        if (mapping is null) return;
        // Opening stock always moves stock; a products import does only when a qty column is
        // mapped.
        if (kind == ImportKind.OpeningStock || kind == ImportKind.Products && mapping.ContainsKey("qty")) actor.Require("stock.adjust");
        // An opening column on customers or suppliers posts balances, which needs its own
        // permission.
        if (kind is ImportKind.Customers or ImportKind.Suppliers && mapping.ContainsKey("opening"))
            actor.Require("opening.post");
    }

    /// <summary>Reads a csv/tab file: asks nothing about the delimiter, encoding or line endings.</summary>
    private static (char Delimiter, CsvRecord Header, IReadOnlyList<CsvRecord> Data) Read(string? content)
    {
        // Null, empty and whitespace-only content are all refused as empty.
        if (string.IsNullOrWhiteSpace(content))
            throw new DomainException("import.empty", "The file is empty.");
        if (content.Length > MaxCharacters)
            throw new DomainException("import.too_large", "The file is too large. Split it into parts of up to 100,000 rows.");
        var delimiter = Csv.DetectDelimiter(content);
        var records = Csv.Parse(content, delimiter);
        // The first record is taken as the heading, so fewer than two records leaves nothing to
        // import.
        if (records.Count < 2) throw new DomainException("import.no_rows", "The file has a heading row but no data rows.");
        // Excludes the heading: 100,001 records in all pass, 100,002 are refused.
        if (records.Count - 1 > MaxRows)
            throw new DomainException("import.too_large", $"The file has {records.Count - 1:N0} rows; import up to {MaxRows:N0} at a time.");
        return (delimiter, records[0], records.Skip(1).ToList());
    }

    /// <summary>Loads what is already in PriveLio, for recognising an import that has been done before.</summary>
    private async Task<ExistingRecords> ExistingAsync(Guid tenantId, ImportKind kind, CancellationToken ct)
    {
        var existing = new ExistingRecords();
        switch (kind)
        {
            case ImportKind.Products:
                // Brand names are looked up by id so each product's key uses the brand's name.
                var brands = await db.Brands.AsNoTracking().Where(p => p.TenantId == tenantId)
                    .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
                var products = await db.Products.AsNoTracking().Where(p => p.TenantId == tenantId)
                    .Select(p => new { p.Sku, p.Title, p.Variant, p.BrandId, p.ScaleItemCode }).ToListAsync(ct);
                foreach (var p in products)
                {
                    var brand = p.BrandId is { } id ? brands.GetValueOrDefault(id) : null;
                    // TryAdd keeps the first product for a repeated title, variant and brand key,
                    // and likewise for a repeated scale code.
                    existing.ProductKeys.TryAdd(ImportPlanner.Key(p.Title, p.Variant, brand), p.Sku);
                    if (p.ScaleItemCode is { } plu) existing.ScaleCodes.TryAdd(plu, $"{p.Sku} ({p.Title})");
                }
                // Whether the tenant has any billing scale is passed to the planner with the
                // products.
                existing.HasBillingScale = await db.BillingScales.AsNoTracking().AnyAsync(s => s.TenantId == tenantId, ct);
                existing.Barcodes.UnionWith(await db.ProductBarcodes.AsNoTracking()
                    .Where(b => b.TenantId == tenantId).Select(b => b.Code).ToListAsync(ct));
                break;
            case ImportKind.OpeningStock:
                await StockItemsAsync(tenantId, existing, ct);
                break;
            case ImportKind.Customers:
                foreach (var c in await db.Customers.AsNoTracking().Where(c => c.TenantId == tenantId)
                    .Select(c => new { c.Name, c.Phone }).ToListAsync(ct))
                {
                    // A phone is kept only when ImportPlanner.PhoneKey gives a non-empty key;
                    // names are normalised with ImportFields.Normalize.
                    if (c.Phone is { } ph && ImportPlanner.PhoneKey(ph) is { Length: > 0 } key) existing.PartyPhones.Add(key);
                    existing.PartyNames.Add(ImportFields.Normalize(c.Name));
                }
                break;
            // Every kind other than the three above is matched against supplier names only.
            default:
                foreach (var name in await db.Suppliers.AsNoTracking().Where(s => s.TenantId == tenantId)
                    .Select(s => s.Name).ToListAsync(ct))
                    existing.PartyNames.Add(ImportFields.Normalize(name));
                break;
        }
        return existing;
    }

    /// <summary>The items stocked now, so an opening-stock import can recognise an item and catch double stock.</summary>
    private async Task StockItemsAsync(Guid tenantId, ExistingRecords existing, CancellationToken ct)
    {
        var brands = await db.Brands.AsNoTracking().Where(b => b.TenantId == tenantId).ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        // No product id is given, so this covers every product of the tenant.
        var quantities = await OpeningStockAsync(db, tenantId, null, ct);
        // A product may have several balance rows; their base quantities are summed into one
        // on-hand figure.
        var on = (await db.StockBalances.AsNoTracking().Where(b => b.TenantId == tenantId)
                .Select(b => new { b.ProductId, b.QtyBase }).ToListAsync(ct))
            .GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(b => b.QtyBase));
        var all = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.TenantId == tenantId).Select(b => new { b.ProductId, b.ProductUnitId, b.Code }).ToListAsync(ct);
        // Grouped by product so each product's barcodes are found without another query.
        var codes = all.ToLookup(b => b.ProductId);
        var products = await db.Products.AsNoTracking().Where(p => p.TenantId == tenantId)
            .Select(p => new { p.Id, p.Sku, p.Title, p.Variant, p.BrandId, p.ScaleItemCode, p.Kind, p.AllowFractionalBase,
                Units = p.Units.Select(u => new { u.Id, u.Code, u.Name, u.IsBase }).ToList() })
            .ToListAsync(ct);
        foreach (var p in products)
        {
            // Single throws unless the product has exactly one base unit.
            var baseUnit = p.Units.Single(u => u.IsBase);
            // A variant is shown in brackets: Tea with variant 500 g becomes Tea (500 g).
            var name = string.IsNullOrWhiteSpace(p.Variant) ? p.Title : $"{p.Title} ({p.Variant})";
            // Opening and on-hand quantities default to zero for a product without journals or
            // balances.
            var item = new StockItem(p.Id, baseUnit.Id, p.Sku, name,
                p.Kind == ProductKind.Goods, p.AllowFractionalBase,
                baseUnit.Code, quantities.GetValueOrDefault(p.Id), on.GetValueOrDefault(p.Id));
            var brand = p.BrandId is { } id ? brands.GetValueOrDefault(id) : null;
            // The SKU goes first as a code with no unit, then each barcode; a barcode on the base
            // unit has no unit name, one on another unit carries that unit's name.
            existing.Add(item, p.ScaleItemCode, ImportPlanner.Key(p.Title, p.Variant, brand),
                codes[p.Id].Select(b => (b.Code,
                    b.ProductUnitId == baseUnit.Id ? null : p.Units.FirstOrDefault(u => u.Id == b.ProductUnitId)?.Name)).Prepend((p.Sku, (string?)null)));
        }
    }

    /// <summary>Each product's running opening quantity from its posted journals, so an import cannot double it.</summary>
    /// <remarks>From the journals, not from anything saved alongside them, so it is already true the
    /// moment an import's first chunk is written, which leaves no window in which a second file may be uploaded.</remarks>
    private static async Task<Dictionary<Guid, decimal>> OpeningStockAsync(IStoreDb db, Guid tenantId, Guid? productId, CancellationToken ct)
    {
        // Only posted Opening and OpeningCorrection adjustments count; a null productId takes
        // every product of the tenant.
        var quantities = await db.StockAdjustmentLines.AsNoTracking()
            .Join(db.StockAdjustments.AsNoTracking().Where(a => a.TenantId == tenantId && a.Status == PriveLio.Domain.Sales.DocumentStatus.Posted
                && (a.Kind == AdjustmentKind.Opening || a.Kind == AdjustmentKind.OpeningCorrection)),
                l => l.AdjustmentId, a => a.Id, (l, a) => new { l.ProductId, a.Kind, l.BaseQty })
            .Where(l => productId == null || l.ProductId == productId)
            .ToListAsync(ct);
        // Opening lines add and correction lines subtract, in base quantity: 10 opened then 4
        // corrected leaves 6.
        return quantities.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Kind == AdjustmentKind.Opening ? l.BaseQty : -l.BaseQty));
    }
}
